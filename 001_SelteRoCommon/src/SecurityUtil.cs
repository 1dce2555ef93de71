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

            return filePath;
        }
    }
}
