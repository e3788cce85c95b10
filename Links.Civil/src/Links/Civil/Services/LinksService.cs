/*
 * Defines the exception type used for messages shown to the user, and the license built from the
 * Product constant, the assembly's three-part version and a text naming where it applies.
 */
using PrilaRel.Shared.Licensing;

namespace Links.Civil.Services
{
    public sealed class UserException : System.Exception
    {
        public UserException(string message) : base(message) { }
    }

    internal static class LinksService
    {
        public const string Product = "links";
        public const string Title = "Лёгкие ссылки";
        public static readonly ProductLicense License = new ProductLicense(
            Product, typeof(LinksService).Assembly.GetName().Version.ToString(3), "в палитре «Лёгкие ссылки» (команда LS)");

        /// <summary>
        /// Throws UserException carrying the license's deny reason whenever CanUse is false.
        /// </summary>
        public static void EnsureLicense()
        {
            if (!License.CanUse) throw new UserException(License.DenyReason());
        }
    }
}
