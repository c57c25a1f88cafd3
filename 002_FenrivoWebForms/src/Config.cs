using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// Reprezentácia konfiguračného súboru WebForms.
	/// </summary>
	public class Config : IDisposable
	{
		private string _fileName;
		private FileSystemWatcher _watcher;

		#region Properties
		/// <summary>
		/// Adresa QI servera v tvare: [ip_address]:[port]
		/// </summary>
		[XmlElement()]
		public string Server { get; set; }

		/// <summary>
		/// Inicialiazačný vektor pre šifrovanie ServerId položiek.
		/// </summary>
		[XmlElement()]
		public string EncryptionIV { get; set; }

		/// <summary>
		/// Kľúč pre šifrovanie ServerId položiek.
		/// </summary>
		[XmlElement()]
		public string EncryptionKey { get; set; }

		/// <summary>
		/// Definícia vlastných headerov.
		/// Ak je potrebné definovať viaceré headery môžu byť oddelené znakom |.
		/// </summary>
		[XmlElement()]
		public string HttpHeaders { get; set; }

		/// <summary>
		/// ServerID základného formuláru, ktorý sa bude načitívať v prípade, 
		/// že sa URL parameter "id" neuvedie.
		/// </summary>
		[XmlElement()]
		public string DefaultFormID { get; set; }

		/// <summary>
		/// ServerID nadradeného formuláru, ktorý sa bude načitívať, v prípade, 
		/// že sa parameter nezadá pri registrácii.
		/// </summary>
		[XmlElement()]
		public string DefaultFormMasterID { get; set; }

		/// <summary>
		/// Prihlasovacie meno na účely registrácie. V prípade, že je parameter prázdny registrácia nebude dostupná.
		/// </summary>
		[XmlElement()]
		public string RegistrationLogin { get; set; }

		/// <summary>
		/// Heslo pre prihlasovacie meno na účel registrácie.
		/// </summary>
		[XmlElement()]
		public string RegistrationPassword { get; set; }

		/// <summary>
		/// Indikuje či sa na stránke registrácie nachádza checkbox umožňujúci 
		/// okamžité schválenie používateľa.
		/// </summary>
		[XmlElement()]
		public bool RegistrationApprovalCheckbox { get; set; }

		/// <summary>
		/// Indikuje na akom systéme beží WebForms - false v tom prípade, že sa
		/// jedná o interný prístup.
		/// </summary>
		[XmlElement()]
		public bool IsDevelopment { get; set; }

		/// <summary>
		/// Cachovanie definícií formulárov a definície URL na formuláre. Ak je hodnota false,
		/// tak sa vždy z iziky vygeneruje cez DI URL na formulár, čím sa ale zvýši aj 
		/// pravdepodobnosť, že pri prvom sprístupnení formulára, bude potrebné DI chvíľu počkať vo fronte.
		/// Ak je hodnota true, tak sa ukladajú definície do cache i definície URL,
		/// čím sa v prípade opätovných hitov na formulár nemusí URL znovu registrovať v DI.
		/// Hodnota false je vhodná pre vyvýjané formuláre, kde chceme hneď vidieť zmeny.
		/// Hodnota true je vhodná pre nasadené systémy.
		/// </summary>
		[XmlElement()]
		public bool UseFormCache { get; set; }

		/// <summary>
		/// Určuje, či sa majú šifrovať identifikátory formulárov v URL adresách.
		/// </summary>
		[XmlElement()]
		public bool EncryptIDs { get; set; }

		/// <summary>
		/// Indikuje či je možné na stránke používať registraciu.
		/// V prípade false sa nenačíta link v záhlaví.
		/// </summary>
		[XmlElement()]
		public bool RegistrationEnabled { get; set; }

		/// <summary>
		/// Indikuje či je možné na stránke používať obnovu hesla.
		/// V prípade false sa nenačíta link v záhlaví.
		/// </summary>
		[XmlElement()]
		public bool PasswordRecoveryEnabled { get; set; }

		/// <summary>
		/// Umožňuje logovať request a response WS a HTML požiadavky na server.
		/// Pokiaľ logujeme do databázy, potom by sa mali do nej zapisovať iba iné záznamy v tejto hodnote.
		/// </summary>
		[XmlElement()]
		public string QICommunicationLog { get; set; }

		/// <summary>
		/// Regulárny výraz, ktorým je šifra testovaná na požadovanú silu.
		/// </summary>
		[XmlElement()]
		public string PasswordComplexityRexEx { get; set; }

		/// <summary>
		/// Určuje hodnotu pre atribút HTML titulku stránky.
		/// </summary>
		[XmlElement()]
		public string PageTitle { get; set; }

		/// <summary>
		/// Určuje názov HTML řpliku pomocnej HTML stránky pre vysvetlenie definovaných hesiel.
		/// Obsah v uzavorkach <body></body> sa zobrazí v rámci vyskačovacej karty.
		/// </summary>
		[XmlElement()]
		public string PasswordHelp { get; set; }

		/// <summary>
		/// Všeobecné prihlasovacie meno na účely registrácie, obnovy hesla a pod.
		/// </summary>
		[XmlElement()]
		public string GeneralLogin { get; set; }

		/// <summary>
		/// Heslo pre prihlasovacie meno na účel registrácie, obnovy hesla a pod.
		/// </summary>
		[XmlElement()]
		public string GeneralPassword { get; set; }

		/// <summary>
		/// Umožňuje nastaviť flag <c>extAppId</c> pri GetList požiadavkách na DI.
		/// </summary>
		[XmlElement()]
		public string ExtAppId { get; set; }

		/// <summary>
		/// Nastavenie konkrétnej hodnoty pre výpis Version.
		/// </summary>
		[XmlElement()]
		public string Version { get; set; }

		/// <summary>
		/// Zapína či vypína sa možnosť výpisu ladiacích informácií v IETextbox componente.
		/// </summary>
		public bool Debug { get; set; }

		/// <summary>
		/// Gets and sets collection of definitions for basic value redefinition.
		/// </summary>
		[XmlElement("UIText")]
		public List<global::QI.LocalizedText> TextRedefinitions { get; set; }

		/// <summary>
		/// Defines whether to add form id
		/// 1. as html class to the body element
		/// 2. as property value to the form element.
		/// </summary>
		public bool SetFormIdClass { get; set; }

		[XmlElement]
		public HtmlFilterConfig HtmlFilter { get; set; }

		/// <summary>
		/// Not serialized: it describes runtime watching state, not a setting stored in the file.
		/// </summary>
		[XmlIgnore]
		public bool ReflectChanges
		{
			get
			{
				// True exactly while a FileSystemWatcher instance is held.
				return _watcher != null;
			}
			set
			{
				if (!value)
				{
					if (_watcher != null)
					{
						try
						{
							// Interlocked.Exchange takes the watcher out atomically, so two
							// concurrent calls dispose it at most once.
							Interlocked.Exchange(ref _watcher, null)?.Dispose();
						}
						catch (NullReferenceException)
						{
						}
					}
				}
				else
				{
					// Turning watching on needs a known file path; a Config that was never loaded
					// or saved quietly stays unwatched.
					if (_watcher != null || string.IsNullOrEmpty(_fileName))
					{
						return;
					}

					SetWatching(_fileName);
				}
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Načitava dáta z config súboru <c>WebForms.config</c>
		/// </summary>
		/// <param name="reflectChanges">Hovorí, či sa majú sledovať zmeny súboru.</param>
		/// <returns>Načitaný objekt typu <c>Config</c>.</returns>
		public static Config LoadFromFile(bool reflectChanges = true)
		{
			return LoadFromFile(HostingEnvironment.MapPath("~/WebForms.config"), reflectChanges);
		}

		/// <summary>
		/// Načitava dáta z konfiguračného súboru (XML) na ceste <c>fileName</c>.
		/// </summary>
		/// <param name="fileName">Cesta ku konfiguračnému súboru.</param>
		/// <param name="reflectChanges">Hovorí, či sa majú sledovať zmeny súboru.</param>
		/// <returns>Načitaný objekt typu <c>Config</c>.</returns>
		public static Config LoadFromFile(string fileName, bool reflectChanges = true)
		{
			Config ret;
			XmlSerializer xs = new XmlSerializer(typeof(Config));
			using (FileStream fs = File.OpenRead(fileName))
			{
				// A freshly opened stream is already at position 0, so this seek has no effect on
				// the result.
				fs.Seek(0, SeekOrigin.Begin);
				StreamReader sr = new StreamReader(fs, Encoding.UTF8);
				ret = xs.Deserialize(sr) as Config;
			}
			// The path is kept so that Save() and the ReflectChanges setter can reuse it later.
			ret._fileName = fileName;
			if (reflectChanges)
			{
				// Watching starts only after deserialization succeeded, so a file that fails to
				// load never gets a watcher.
				ret.SetWatching(fileName);
			}
			return ret;
		}

		/// <summary>
		/// Zapne sledovanie zmien config súboru. V prípade že sa zmení, tak sa prevezmú vybrané hodnoty config 
		/// bez reinicializácie celej objektovej štruktúry.
		/// </summary>
		/// <param name="fileName">Nazov config súboru.</param>
		private void SetWatching(string fileName)
		{
			if (_watcher == null)
			{
				_fileName = fileName;

				// The watcher covers every *.config file in the folder, so FileChanged has to
				// filter by file name itself.
				_watcher = new FileSystemWatcher(Path.GetDirectoryName(fileName), "*.config");
				_watcher.Changed += FileChanged;
				// A rename is handled like a change, so a save made by writing a temporary file
				// and renaming it over the original is also picked up.
				_watcher.Renamed += FileChanged;
				_watcher.EnableRaisingEvents = true;
			}
		}

		/// <summary>
		/// Runs on a FileSystemWatcher thread. One save can raise several Changed events, so the
		/// file may be reloaded more than once.
		/// </summary>
		private void FileChanged(object sender, FileSystemEventArgs args)
		{
			try
			{
				// Only events for this config file are handled; args.Name holds the name relative
				// to the watched folder.
				if (args.Name == Path.GetFileName(_fileName))
				{
					// The reload is done without watching so the temporary Config creates no
					// second watcher.
					using (Config config = LoadFromFile(_fileName, false))
					{
						CopyFrom(config);
					}
				}
			}
			catch (Exception ex)
			{
				QI.Controller.WriteToLog(ex);
			}
		}

		/// <summary>
		/// Zabezpečí inicializáciu hodnot z config súboru z cesty <c>fileName</c> do tejto inštancie.
		/// </summary>
		/// <param name="fileName">Cesta k config súboru.</param>
		/// <param name="reflectChanges">Hovorí, či sa majú sledovať zmeny súboru.</param>
		public void InitFromFile(string fileName, bool reflectChanges = true)
		{
			// The temporary Config is loaded without watching; this instance watches the file itself.
			using(Config config = LoadFromFile(fileName, false))
			{
				CopyFrom(config);
			}
			if (reflectChanges)
			{
				SetWatching(fileName);
			}
		}

		/// <summary>
		/// Only Server and the file path are copied; every other setting keeps the value from the
		/// first load.
		/// </summary>
		private void CopyFrom(Config config)
		{
			this.Server = config.Server;

			this._fileName = config._fileName;
		}

		/// <summary>
		/// Ukladá dáta objektu do konfiguračného súboru na cestu pôvodného súboru, z kial bol načitaný. V prípade, že tento
		/// objekt nebol nikdy načítaný zo súboru, tak dôjde k chybe.
		/// </summary>
		public void Save()
		{
			// Save() needs a path from an earlier load or save; otherwise it throws.
			if (string.IsNullOrEmpty(_fileName))
			{
				throw new Exception("Config was not loaded from file. Use Save(fileName) instead.");
			}
			Save(_fileName);
		}

		/// <summary>
		/// Ukladá dáta objektu do konfiguračného súboru na cestu <c>fileName</c>.
		/// </summary>
		/// <param name="fileName">Cesta do súboru, kam sa majú serializovať dáta this objektu.</param>
		public void Save(string fileName)
		{
			XmlSerializer xs = new XmlSerializer(typeof(Config));
			// File.Create truncates an existing file, so a failed Serialize can leave the file
			// empty or partly written.
			using (FileStream fs = File.Create(fileName))
			{
				XmlWriter xw = XmlWriter.Create(new StreamWriter(fs, Encoding.UTF8), new System.Xml.XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true });
				xs.Serialize(xw, this);
				// The XmlWriter is not disposed, so it must be flushed through to the stream
				// before the using block closes the file.
				xw.Flush();
				fs.Flush();
			}
			// The first path saved to becomes the default for Save(), but it never replaces a path
			// that is already set.
			if (string.IsNullOrEmpty(_fileName))
			{
				_fileName = fileName;
			}
		}
		#endregion

		#region IDisposable Members
		/// <summary>
		/// Only the watcher holds an unmanaged resource; disposing it stops reloads.
		/// </summary>
		public void Dispose()
		{
			_watcher?.Dispose();
		}
		#endregion
	}

	/// <summary>
	/// Deserialized from the HtmlFilter element. HtmlFilter casts FontFilterType to
	/// HtmlFontFilterType.
	/// </summary>
	public class HtmlFilterConfig
	{
		[XmlElement]
		public int FontFilterType { get; set; }

		[XmlElement]
		public List<ReplaceBefore> ReplaceBefore { get; set; }

		[XmlElement]
		public List<Remove> Remove { get; set; }

		[XmlElement]
		public List<ReplaceAfter> ReplaceAfter { get; set; }
	}

	/// <summary>
	/// One removal rule. HtmlFilter checks Path first, then Font, then FontStyle and uses only the
	/// first one set; Deep applies to Path only.
	/// </summary>
	public class Remove
	{
		[XmlAttribute]
		public string Path { get; set; }

		[XmlAttribute]
		public string Deep { get; set; }

		[XmlAttribute]
		public string Font { get; set; }

		[XmlAttribute]
		public string FontStyle { get; set; }

		[XmlAttribute]
		public string Color { get; set; }
	}

	public class ReplaceBefore
	{
		[XmlAttribute]
		public string RegEx { get; set; }

		[XmlAttribute]
		public string OldValue { get; set; }

		[XmlAttribute]
		public string NewValue { get; set; }
	}

	public class ReplaceAfter
	{
		[XmlAttribute]
		public string RegEx { get; set; }

		[XmlAttribute]
		public string OldValue { get; set; }

		[XmlAttribute]
		public string NewValue { get; set; }
	}

}
