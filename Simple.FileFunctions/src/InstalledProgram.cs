/*
 * Answers whether a Windows Installer product with a given display name is installed on this
 * machine. It walks every registered product code with MsiEnumProducts and reads each product's
 * ProductName with MsiGetProductInfo. By default the name must match exactly, ignoring case;
 * IsKeyword switches to a substring test.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Looks up products installed through Windows Installer.
    /// </summary>
    public static class InstalledProgram
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property,
            [Out] StringBuilder valueBuf, ref int len);

        [DllImport("msi.dll", SetLastError = true)]
        private static extern int MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        public static bool IsInstalled(string ProgramName, [Optional] bool IsKeyword)
        {
            bool flag = false;
            string programName = ProgramName;

            // A null or empty name returns false without calling msi.dll.
            if (string.IsNullOrEmpty(programName))
                return flag;

            try
            {
                // 39 characters hold a product code GUID in braces (38) plus the terminator.
                var guidBuffer = new StringBuilder(39);
                int index = 0;

                // MsiEnumProducts enumerates every product on the machine
                while (MsiEnumProducts(index++, guidBuffer) == 0)
                {
                    int infoLength = 512;
                    var nameBuffer = new StringBuilder(infoLength);
                    MsiGetProductInfo(guidBuffer.ToString(), "ProductName", nameBuffer, ref infoLength);

                    // Keyword mode is a case-sensitive substring test against the original
                    // ProgramName. It stops at the first product whose name contains it.
                    if (IsKeyword)
                    {
                        if (!nameBuffer.ToString().Contains(ProgramName))
                            continue;

                        flag = true;
                        break;
                    }

                    // Otherwise the whole name must match, ignoring case.
                    if (string.Compare(nameBuffer.ToString(), programName, true) == 0)
                    {
                        flag = true;
                        break;
                    }
                }
            }
            catch
            {
                // Probe failures fall through to false.
            }

            return flag;
        }
    }
}
