using System.Threading.Tasks;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// The browser side of the AI chat: asks the user to confirm and opens forms for the engine.
	/// </summary>
	public interface IAICommunicationHandler
	{
		Task<bool> DisplayAlert(string title, string message, string accept, string cancel);
		Task<string> OpenForm(string pfpfid);
	}
}
