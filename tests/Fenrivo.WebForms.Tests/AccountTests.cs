/*
 * Drives the site's sign-in and account calls through Client against the QI server's accounts. It
 * covers login and its 401 answer, SSID renewal by SessionState and its end by Logout, and checks
 * on whether a password is set. It also covers setting a first password under the built-in or a
 * configured rule, recovery, registration with refusals by field, the approval text, and which
 * SSIDs a request may carry. The "site" collection keeps these tests from running in parallel on
 * the shared site.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Fenrivo.WebForms.Tests
{
	/// <summary>Sign-in, session and account calls against the QI server stand-in's accounts.</summary>
	[Collection("site")]
	public class AccountTests
	{
		private readonly Site _site;

		public AccountTests(Site site) => _site = site;

		[Fact]
		public void LoginAnswersSsidAndFavourites_WrongPasswordAnswers401WithServersError()
		{
			using (var client = new Client(_site))
			{
				var json = client.Login("jnovak", "Heslo-123");
				Assert.NotNull(client.SSID);
				Assert.NotNull(json["FavouriteItems"]);

				// Post gives the raw response. The message comes Base64-encoded as UTF-8 in
				// X-WF-Error, and X-WF-LoginError carries the QI server's LoginError for a wrong
				// password unchanged.
				var response = client.Post("Login", "[\"jnovak\",\"wrong\"]");
				Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
				Assert.Equal("Chybné přihlašovací údaje.", Encoding.UTF8.GetString(Convert.FromBase64String(response.Headers.GetValues("X-WF-Error").Single())));
				Assert.Equal("IncorrectPassword", response.Headers.GetValues("X-WF-LoginError").Single());
			}
		}

		[Fact]
		public void SessionStateAnswersSsidWhileSignedIn_AndLogoutEndsIt()
		{
			using (var client = new Client(_site))
			{
				Assert.Equal(HttpStatusCode.Unauthorized, client.Post("SessionState", "{}").StatusCode);
				client.Login("jnovak", "Heslo-123");
				var first = client.SSID;
				// Each SessionState call is expected to hand the client a new SSID.
				client.Call("SessionState", "{\"Screen\":{\"Width\":1280,\"Height\":800}}");
				Assert.NotEqual(first, client.SSID);
				client.Call("Logout");
				Assert.Equal(HttpStatusCode.Unauthorized, client.Post("SessionState", "{}").StatusCode);
			}
		}

		[Fact]
		public void CheckLoginOrgTellsAccountsWithPasswordApart()
		{
			using (var client = new Client(_site))
			{
				// An account with a password set is answered as an error with the text PwdSet. One
				// without a password gives a result with no Type.
				Assert.Equal("PwdSet", client.Error("CheckLoginOrg", "[\"jnovak\"]"));
				Assert.Null(client.Call("CheckLoginOrg", "[\"psvoboda\"]")["Type"]);
			}
		}

		[Fact]
		public void CheckLoginSaysWhetherThePasswordIsSetYet()
		{
			using (var client = new Client(_site))
			{
				// newUser is 1 while the account has no password and 0 once one is set.
				Assert.Equal(1, (int)client.Call("CheckLogin", "[\"petra.svobodova@example.cz\"]")["Data"]["newUser"]);
				Assert.Equal(0, (int)client.Call("CheckLogin", "[\"jan.novak@example.cz\"]")["Data"]["newUser"]);
			}
		}

		[Fact]
		public void SetFirstPwdRefusesAWeakPassword_ThenSetsAndSignsIn()
		{
			using (var client = new Client(_site))
			{
				// The weak password is refused by the site, and the CheckLogin that follows shows
				// the password is still unset.
				Assert.Equal("Heslo nesplňuje bezpečnostní požadavky.", client.Error("SetFirstPwd", "[\"marie.nova@example.cz\",\"slabe\"]"));
				Assert.Equal(1, (int)client.Call("CheckLogin", "[\"marie.nova@example.cz\"]")["Data"]["newUser"]);

				client.Call("SetFirstPwd", "[\"marie.nova@example.cz\",\"Silne-Heslo1\"]");
				Assert.NotNull(client.SSID);
				Assert.Equal(0, (int)client.Call("CheckLogin", "[\"marie.nova@example.cz\"]")["Data"]["newUser"]);
			}
		}

		[Fact]
		public void PasswordComplexityRegExReplacesTheBuiltInRule()
		{
			// Config changes one site setting until it is disposed. With six digits required,
			// "Silne-Heslo1" fails the rule. "123456" passes it and reaches the QI server, which
			// refuses an unknown address with "Heslo nelze nastavit.".
			using (_site.Config("PasswordComplexityRexEx", "^[0-9]{6}$"))
			using (var client = new Client(_site))
			{
				Assert.Equal("Heslo nesplňuje bezpečnostní požadavky.", client.Error("SetFirstPwd", "[\"unknown@example.cz\",\"Silne-Heslo1\"]"));
				Assert.Equal("Heslo nelze nastavit.", client.Error("SetFirstPwd", "[\"unknown@example.cz\",\"123456\"]"));
			}
		}

		[Fact]
		public void RecoverPwdClearsThePasswordOfAMatchingPair()
		{
			using (var client = new Client(_site))
			{
				// A contract number that does not belong to the address is refused. The matching
				// pair clears the password, so CheckLogin then reports newUser 1.
				Assert.Equal("E-mail a číslo smlouvy nepatří k jednomu účtu.", client.Error("RecoverPwd", "[\"tomas.benes@example.cz\",\"SM-9999\"]"));
				Assert.Equal("Heslo bylo zrušeno, nastavte si nové.", (string)client.Call("RecoverPwd", "[\"tomas.benes@example.cz\",\"SM-1004\"]")["Data"]);
				Assert.Equal(1, (int)client.Call("CheckLogin", "[\"tomas.benes@example.cz\"]")["Data"]["newUser"]);
			}
			// With recovery switched off, the site answers the same request with its own refusal.
			using (_site.Config("PasswordRecoveryEnabled", "false"))
			using (var client = new Client(_site))
				Assert.Equal("Password recovery not allowed.", client.Error("RecoverPwd", "[\"tomas.benes@example.cz\",\"SM-1004\"]"));
		}

		[Fact]
		public void RegisterCreatesAnAccountThatCanSignIn()
		{
			using (var client = new Client(_site))
			{
				// Register takes its fields as "name=value" strings with the reg prefix.
				var data = "[\"regSex=F\",\"regFirstName=Eva\",\"regSurname=Malá\",\"regLogin=emala\",\"regPassword=Eva-Mala1\",\"regMobile=777100200\",\"regEmail=eva.mala@example.cz\",\"regContractNumber=SM-3000\"]";
				Assert.Equal("Účet byl vytvořen, můžete se přihlásit.", (string)client.Call("Register", data)["Data"]);
				client.Login("emala", "Eva-Mala1");
				Assert.NotNull(client.SSID);
			}
		}

		/// <summary>
		/// Each row carries an invalid field. The refusal comes back inside Data as FieldName and
		/// Message, and the surname row is over 30 characters.
		/// </summary>
		[Theory]
		[InlineData("[\"regSex=F\",\"regFirstName=\"]", "regFirstName", "Field value required.")]
		[InlineData("[\"regSex=F\",\"regFirstName=Eva\",\"regSurname=Příliš-dlouhé-příjmení-nad-třicet-znaků\"]", "regSurname", "Value is too long (max. 30).")]
		[InlineData("[\"regSex=F\",\"regEmail=eva.example.cz\"]", "regEmail", "Invalid email address.")]
		[InlineData("[\"regSex=F\",\"regPassword=slabe\"]", "regPassword", "Heslo nesplňuje bezpečnostní požadavky.")]
		public void RegisterRefusesAnInvalidFieldByName(string data, string field, string message)
		{
			using (var client = new Client(_site))
			{
				var json = client.Call("Register", data);
				Assert.Equal(field, (string)json["Data"]["FieldName"]);
				Assert.Equal(message, (string)json["Data"]["Message"]);
			}
		}

		[Fact]
		public void RegApprovalTextIsTheBodyOfTheUsersFileWhenPresent()
		{
			using (var client = new Client(_site))
			{
				// Without the file, the built-in text is answered. With it, only the content of
				// its body element is answered, and finally deletes the file so the built-in text
				// returns.
				Assert.Contains("souhlasíte se zpracováním", (string)client.Call("GetRegApprovalText")["Data"]);
				var userFile = Path.Combine(_site.Folder, "user_RegisterApproval.htm");
				File.WriteAllText(userFile, "<html><body>Vlastní souhlas</body></html>");
				try
				{
					Assert.Equal("Vlastní souhlas", (string)client.Call("GetRegApprovalText")["Data"]);
				}
				finally
				{
					File.Delete(userFile);
				}
			}
		}

		[Fact]
		public void CheckHeaderWantsTheNewestOrAYoungSsid()
		{
			using (var client = new Client(_site))
			{
				client.Login("jnovak", "Heslo-123");
				var old = client.SSID;
				// The third argument is the SSID header: an empty one is a bad request.
				Assert.Equal(HttpStatusCode.BadRequest, client.Post("GetForm", "", "").StatusCode);
				// After GetTexts the client holds a newer SSID, yet the older one is still
				// accepted.
				client.Call("GetTexts");
				Assert.Equal(HttpStatusCode.OK, client.Post("GetForm", "", old).StatusCode);
				// After 10.5 seconds the older SSID is expected to be refused, while the newest
				// still passes.
				Thread.Sleep(10500);
				Assert.Equal(HttpStatusCode.Unauthorized, client.Post("GetForm", "", old).StatusCode);
				Assert.Equal(HttpStatusCode.OK, client.Post("GetForm").StatusCode);
			}
		}
	}
}
