/*
 * Carries a user's name and email together with a message text.
 */
namespace Fenrivo.WebForms.Common.DTO
{
    public class UserDTO
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Message { get; set; }
    }
}
