namespace SelteRo.Common
{
    /// <summary>
    /// Various common security utility that can be used by modules
    /// </summary>
    public static class SecurityUtil
    {
        /// <summary>
        /// Make a safe file path
        /// </summary>
        /// <param name="filePath"></param>
        public static string SecureFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return filePath;
            }

            // Forward slashes are normalised first so "../" is caught too.
            filePath = filePath.Replace('/', '\\');
            // Repeats until none remain, since one pass over "....\\" leaves a new "..\\" behind.
            while (filePath.Contains("..\\"))
            {
                filePath = filePath.Replace("..\\", "");
            }
            // A closing ".." segment goes too, and a drive or root is dropped, so the path stays
            // relative to the folder it is joined to.
            if (filePath.Length > 1 && filePath[1] == ':')
                filePath = filePath.Substring(2);
            if (filePath == ".." || filePath.EndsWith("\\.."))
                filePath = filePath.Substring(0, filePath.Length - 2);
            filePath = filePath.TrimStart('\\');

            return filePath;
        }
    }
}
