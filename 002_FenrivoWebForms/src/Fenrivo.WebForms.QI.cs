/*
 * Keeps the set of live QI controllers and carries their sessions across an application shutdown.
 * On construction the register enrolls with the hosting environment, so ASP.NET calls Stop when
 * the app winds down; Stop blocks further additions and writes each signed-in controller to an
 * encrypted Sessions/<session id>.sav file. When a controller with an ASP.NET session id is added
 * later, its file is read, deleted, and its credentials, configuration and Nia tokens restored
 * unless older than the session timeout. Controllers can also be found by SSID through a
 * concurrent map kept in step with the set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Xml.Serialization;
using Microsoft.CSharp;
using Fenrivo.WebForms;
using QRCoder;
using Dingo.Authentication.Nia;

namespace Fenrivo.WebForms
{
	namespace QI
	{
	
		#region internal class ControllerRegister
		internal class ControllerRegister : IRegisteredObject
		{
			/// <summary>
			/// Static, so it stays true once any register has stopped; AddInstance reads it to
			/// refuse new controllers.
			/// </summary>
			public static bool IsShuttingDown { get; private set; }
			public ControllerRegister() => HostingEnvironment.RegisterObject(this);

			/// <summary>
			/// Changes to the set are made while holding a lock on the set itself.
			/// </summary>
			private readonly HashSet<Controller> _controllers = new HashSet<Controller>();
			/// <summary>
			/// Several SSIDs may point at one controller; RemoveInstance clears all of them.
			/// </summary>
			private readonly ConcurrentDictionary<string, Controller> _ssidMap = new ConcurrentDictionary<string, Controller>();

			/// <summary>
			/// A hit also refreshes LastAccess, which keeps the controller out of the idle sweep in
			/// RemoveInvalidSessions.
			/// </summary>
			public Controller GetInstanceBySSID(string ssid)
			{
				if (string.IsNullOrEmpty(ssid))
					return null;

				if (_ssidMap.TryGetValue(ssid, out var c))
				{
					c.LastAccess = DateTime.UtcNow;
					return c;
				}

				return null;
			}

			/// <summary>
			/// Linear scan under the lock; returns the first controller with that ASP.NET session
			/// id.
			/// </summary>
			public Controller GetInstanceBySessionId(string sessionId)
			{
				if (string.IsNullOrEmpty(sessionId))
					return null;
				lock (_controllers)
				{
					foreach (var c in _controllers)
					{
						if (c.AspNetSessionId == sessionId)
							return c;
					}
				}
				return null;
			}

			/// <summary>
			/// Overwrites any earlier mapping for the same SSID.
			/// </summary>
			public void RegisterSSID(string ssid, Controller controller)
			{
				if (string.IsNullOrEmpty(ssid)
					|| controller == null)
					return;

				_ssidMap[ssid] = controller;
			}

			/// <summary>
			/// IsShuttingDown is checked before and inside the lock; Stop sets it while holding the
			/// same lock, so no controller can join after Stop has taken its snapshot.
			/// </summary>
			public void AddInstance(Controller instance, bool readPersistedData = true)
			{
				if (IsShuttingDown) return;

				lock (_controllers)
				{
					if (IsShuttingDown) return;
					_controllers.Add(instance);

					if (!string.IsNullOrEmpty(instance.CurrentSSID))
						RegisterSSID(instance.CurrentSSID, instance);

					// read persisted data
					if (readPersistedData && !string.IsNullOrEmpty(instance.AspNetSessionId))
					{
						ControllerPersistenceData data;
						try
						{
							data = GetControllerData(instance);
						}
						catch (CryptographicException)
						{ // try again with sessionConfig key
							using (var decryptor = Controller.GetDecryptor(instance.Config, true))
							{
								data = GetControllerData(instance, decryptor);
							}
						}
						var hc = HttpContextAccessor.HttpContext;
						if (data != null)
						{
							Controller.WriteToLog("Session loaded from " + instance.AspNetSessionId + ".sav, user: \"" + data.SessionUserName + "\"");

							int timeout = 20;
							try { timeout = hc?.Session?.Timeout ?? 20; } catch { }
							// Example: data last touched 25 minutes ago with a 20-minute timeout
							// is not restored, and since GetControllerData already deleted the
							// file the saved session is discarded.
							if ((DateTime.UtcNow - data.LastAccess).TotalMinutes > timeout)
								return; // session expired - don't load data, timeout is in minutes

							instance.SessionTicket = data.SessionTicket;
							instance.SessionUserName = data.SessionUserName;
							instance.SessionPassword = data.SessionPassword;
							instance.SessionConfiguration = data.SessionConfiguration;
							instance.LastAccess = DateTime.UtcNow;

							if (!string.IsNullOrEmpty(data.NiaSaml2Token) || !string.IsNullOrEmpty(data.ActAsToken))
								SetNiaData(instance, data);


						}
					}
				}
			}

			/// <summary>
			/// Rebuilds Nia state from the strings WriteNiaData saved; both timestamps of the auth
			/// result are set to now because the originals are not stored.
			/// </summary>
			private void SetNiaData(Controller instance, ControllerPersistenceData data)
			{
				if (!string.IsNullOrEmpty(data.NiaSaml2Token))
				{
					var authResult = new NiaAuthResult(null, null, data.NiaSessionIndex, data.NiaPersonalId, DateTime.UtcNow, DateTime.UtcNow, null, data.NiaSaml2Token);
					instance.NiaAuthentication = authResult;
				}

				if (!string.IsNullOrEmpty(data.ActAsToken))
				{
					instance.NiaActAsToken = data.ActAsToken.ToSecurityToken();
				}
			}

			/// <summary>
			/// Also drops every SSID mapped to this controller; once the set is empty, stale
			/// session files are swept.
			/// </summary>
			public void RemoveInstance(Controller instance)
			{
				lock (_controllers)
				{
					_controllers.Remove(instance);

					foreach (var key in _ssidMap.Where(kvp => kvp.Value == instance).Select(kvp => kvp.Key).ToList())
						_ssidMap.TryRemove(key, out _);

					// Monitor locks are re-entrant, so RemoveInvalidSessions calling back into
					// RemoveInstance while this lock is held does not deadlock.
					if (_controllers.Count == 0)
						RemoveInvalidSessions();
				}
			}

			/// <summary>
			/// Deletes .sav files older than the session timeout, then removes in-memory
			/// controllers idle longer than that. The timeout comes from the current session or,
			/// without one, from the sessionState configuration section; a failure on one file is
			/// logged and the sweep continues.
			/// </summary>
			internal void RemoveInvalidSessions()
			{
				try
				{
					var hc = HttpContextAccessor.HttpContext;
					int timeout = -1;
					try { timeout = hc?.Session?.Timeout ?? -1; } catch { }

					if (timeout == -1)
					{
						// Get the SessionState configuration section
						var section = (SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState");
						// Store the Timeout
						timeout = (int)section.Timeout.TotalMinutes;
					}

					var dir = new DirectoryInfo(HostingEnvironment.MapPath(Controller.RootDir + "Sessions/"));
					if (dir.Exists)
					{
						foreach (var fi in dir.EnumerateFiles("*.sav"))
						{
							try
							{
								var decryptor = Controller.GetDecryptor() ?? Controller.GetDecryptor(Controller.LoadConfig(), false);
								var data = ControllerPersistenceData.LoadFromFile(fi.FullName, decryptor);
								if ((DateTime.UtcNow - data.LastAccess).TotalMinutes > timeout)
									fi.Delete();
							}
							catch (Exception ex)
							{
								Controller.WriteToLog(ex);
							}
						}
					}

					var now = DateTime.UtcNow;
					// Optionally: izbaci stare sesije koje još nisu uhvaćene processSessionEnd
					var expired = _controllers.Where(c => (now - c.LastAccess).TotalMinutes > timeout).ToList();
					foreach (var c in expired)
					{
						RemoveInstance(c);
					}
				}
				catch (Exception ex)
				{
					Controller.WriteToLog(ex);
				}
			}

			/// <summary>
			/// Uses the decryptor derived from the controller's own configuration.
			/// </summary>
			public ControllerPersistenceData GetControllerData(Controller instance)
			{
				return GetControllerData(instance, Controller.GetDecryptor(instance.Config));
			}
			/// <summary>
			/// Loads and then deletes the controller's .sav file, so each saved session is restored
			/// at most once. Tries the given decryptor or the default one, then the session-config
			/// key; returns null when both fail or no file exists.
			/// </summary>
			public ControllerPersistenceData GetControllerData(Controller instance, ICryptoTransform decryptor)
			{
				string fileName = HostingEnvironment.MapPath(Controller.RootDir + "Sessions/") + instance.AspNetSessionId + ".sav";
				if (!File.Exists(fileName))
					return null;
				ControllerPersistenceData data;
				try
				{
					data = ControllerPersistenceData.LoadFromFile(fileName, decryptor ?? Controller.GetDecryptor());
				}
				catch (Exception)
				{
					decryptor = Controller.GetDecryptor(instance.Config, true);
					try
					{ // try again with sessionConfig key
						data = ControllerPersistenceData.LoadFromFile(fileName, decryptor);
					}
					catch (Exception)
					{
						data = null;
					}
				}
				// Deleted even when decoding failed, so an unreadable file is not tried again.
				File.Delete(fileName);

				return data;
			}

			/// <summary>
			/// Only controllers with both a session ticket and a session configuration are saved.
			/// </summary>
			void IRegisteredObject.Stop(bool immediate)
			{
				try
				{
					lock (_controllers)
					{
						IsShuttingDown = true;
						if (_controllers.Count == 0) return;

						string path = HostingEnvironment.MapPath(Controller.RootDir + "Sessions/");
						if (!Directory.Exists(path))
							Directory.CreateDirectory(path);

						foreach (var c in _controllers)
						{
							if (!string.IsNullOrEmpty(c.SessionTicket) && c.SessionConfiguration != null)
							{
								var data = new ControllerPersistenceData()
								{
									LastAccess = c.LastAccess,
									SessionTicket = c.SessionTicket,
									SessionUserName = c.SessionUserName,
									SessionPassword = c.SessionPassword,
									SessionConfiguration = c.SessionConfiguration,
								};
								if (c.NiaAuthentication != null || c.NiaActAsToken != null)
									WriteNiaData(c, data);

								string fileName = path + c.AspNetSessionId + ".sav";
								// Falls back to a key from freshly loaded configuration when no
								// default encryptor is returned.
								var encryptor = Controller.GetEncryptor() ?? Controller.GetEncryptor(Controller.LoadConfig(), false);
								data.SaveToFile(fileName, encryptor);
								Controller.WriteToLog("Session for user \"" + c.SessionUserName + "\" saved to file " + c.AspNetSessionId + ".sav");
							}
						}
					}
				}
				finally
				{
					// Unregisters even when saving throws, as the hosting environment expects
					// every registered object to unregister after Stop.
					HostingEnvironment.UnregisterObject(this);
				}
			}

			/// <summary>
			/// Stores the SAML2 token text, or the security token serialised to XML when none is
			/// kept, plus session index, personal id and the act-as token as XML, for SetNiaData to
			/// rebuild.
			/// </summary>
			private void WriteNiaData(Controller controller, ControllerPersistenceData data)
			{
				if (controller.NiaAuthentication is NiaAuthResult authResult)
				{
					var saml2Token = authResult.Saml2Token;
					if (string.IsNullOrEmpty(saml2Token))
						saml2Token = authResult.SecurityToken.ToXmlString();

					data.NiaSaml2Token = saml2Token;
					data.NiaSessionIndex = authResult.SessionIndex;
					data.NiaPersonalId = authResult.PersonalId;
				}
				if (controller.NiaActAsToken is System.IdentityModel.Tokens.SecurityToken st)
					data.ActAsToken = st.ToXmlString();
			}

		}
		#endregion
	}
}
