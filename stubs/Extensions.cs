namespace dev_charp_corporate_netco_dll
{
    /// <summary>
    /// Stand-in for the outside library whose base64 literals hide RsaKeyStore's strings. It
    /// decodes nothing and returns the text as given.
    /// </summary>
    public static class Extensions
    {
        public static string Base64Decode(string text)
        {
            return text;
        }
    }
}
