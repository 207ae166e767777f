/*
 * Sets the culture, registers English defaults for its four texts and prints the available
 * languages, then opens the given path for reading and prints its size and the 16 bytes at the
 * given offset. It exits with 2 for too few arguments, 1 when opening, parsing or reading throws,
 * and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using Common_Globalization;
using SyveNor;

namespace Example
{
    // Example.exe CULTURE FILE OFFSET: the program's texts in CULTURE, then the size of FILE
    // (a file, a disk \\.\NAME or a volume \\?\NAME) and its 16 bytes at OFFSET, in hex.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Example.exe CULTURE FILE OFFSET");
                return 2;
            }
            // Set before Instance is first read, since the culture must be chosen before that.
            CommonGlobalization.CultureName = args[0];
            CommonGlobalization texts = CommonGlobalization.Instance;
            texts.addDefaultMessage("Example:Languages", "Languages:");
            texts.addDefaultMessage("Example:Size", "Size of {0}: {1} bytes");
            texts.addDefaultMessage("Example:Bytes", "16 bytes at {0}:");
            texts.addDefaultMessage("Example:Error", "Error:");

            Console.WriteLine(texts.Translate("Example:Languages"));
            foreach (KeyValuePair<string, string> language in texts.AvailableLanguages)
            {
                Console.WriteLine("  " + language.Key + " " + language.Value);
            }
            try
            {
                using (WinApiFile file = new WinApiFile(args[1], PInvoke.EFileAccess.GenericRead))
                {
                    // When Size holds no positive value, the length of the open file is printed
                    // instead.
                    long size = file.Size > 0 ? file.Size : file.FileLength;
                    Console.WriteLine(string.Format(texts.Message("Example:Size"), file.FileName, size));
                    // A non-numeric offset throws FormatException here, inside the try, so it ends
                    // in exit code 1.
                    long offset = long.Parse(args[2]);
                    byte[] buffer = new byte[16];
                    file.Read(ref buffer, offset);
                    // BitConverter joins the bytes with dashes, which become spaces here.
                    Console.WriteLine(string.Format(texts.Message("Example:Bytes"), offset) + " " + BitConverter.ToString(buffer).Replace('-', ' '));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(texts.Translate("Example:Error") + " " + e.GetType().Name + ": " + e.Message);
                return 1;
            }
            return 0;
        }
    }
}
