/*
 * Holds the RSA public key VerifyEnvelope loads to check update signatures.
 */
using System.Security.Cryptography;

namespace BrareVio.Forest
{
    internal static class UpdateTrust
    {
        /// <summary>
        /// XML form read by FromXmlString; replacing it rejects every envelope signed for the old
        /// key, including stored installed-release.json files.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>xf7CGwFSvoFRf6WvyoUVfSJqZ3Rg4WcTd+zES9sfpDz/9BnVyP3fojImrkPpDI9tPvvN8qJvI63r1hWEH9jCz9br/vtd+AGTNcxIJm0ircda/Vn+UVuTH5hnS+y5k75r/FdK+9mkiU2j0Y/McZMspe+CMzNfqdz3p7nfXAdIlJAd4FuXXIGk0eeAnn1nTyZhTDrLnxXwG2aJmA1j+ynP33lFoDRY+ke8FGae7KnVifOl2fQfu6g48OU9A7sZ3e79jZ4DhOWsivdKznO2pR5e+1UmuaOW9K4jKkR+FFE1ImSozPXFbL9THENL5L6TN2yH/4RwGH3f5vlSOVadFQdTyX7P/CBTXaCQMEEGJ7xha1StKX8BZkT7f43qJGvGz3udHsyxUH9+uSHP20/O1ZD4/rVygbeMEC3qOuH7ibpkLkHxutm3gZO396f/cMeT7kZeJU2+sdeNn4SP+VTY6RV4IK3dr/6ouPO8v7L7qJxQ7DAt5YenlbRcxVjAztXzAevp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
