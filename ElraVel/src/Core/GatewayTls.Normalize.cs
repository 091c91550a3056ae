using System.Text;

namespace ElraVel.Core
{
    public static partial class GatewayTls
    {
        /// <summary>
        /// One way of writing a thumbprint: its hex digits alone, upper case. Colons, spaces, dashes
        /// and the invisible marks a copied certificate dialog leaves behind all drop out.
        /// </summary>
        public static string Normalize(string? thumbprint)
        {
            var hex = new StringBuilder();
            foreach (var c in thumbprint ?? "")
                if (Uri.IsHexDigit(c)) hex.Append(char.ToUpperInvariant(c));
            return hex.ToString();
        }
    }
}
