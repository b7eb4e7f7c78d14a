// Stand-in for the maker's EvoUtilities library, which can't be had here. Only the member the
// service calls is present. It reproduces no cipher: Decrypt hands back the text it is given, so
// RWSCC.txt holds the connection string as plain text and the resource templates stay blank.
namespace EvoUtilities
{
    public class Crypto
    {
        public string Decrypt(string EncrText)
        {
            return EncrText;
        }
    }
}
