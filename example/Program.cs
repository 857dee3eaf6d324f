/*
 * Drives SusieCenterControl from the command line: one instance is initialised, its plug-in list
 * and both dialog filter strings are printed, and each remaining argument is routed by plug-in
 * index. The archive check runs first, and only a file no archive plug-in claims is read into
 * memory and offered to the picture plug-ins. Both paths use the same two-step pattern: a static
 * call returns a byte count, a buffer of that size is allocated, and a second call fills it. The
 * plug-ins are released once, after the last file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SOLTATOR.SusieControl;

// Loads the Susie plug-ins beside this program and prints them and the dialog filters. Then, for
// each file after the output folder: lists and extracts an archive, or decodes a picture to PNG.
class Program
{
    static void Main(string[] args)
    {
        var susie = new SusieCenterControl();
        susie.Init();
        foreach (SusieCenterControl.SusieControl plugin in susie.susieControls)
        {
            Console.WriteLine(plugin.versionString + " " + plugin.pluginName);
            for (int i = 0; i < plugin.extensions.Count; i++)
                Console.WriteLine("  " + plugin.extensions[i] + "  " + plugin.extensionExplanations[i]);
        }
        Console.WriteLine(susie.MakeDialogImportFilter());
        Console.WriteLine(susie.MakeDialogArchiveFilter());

        // The first argument is the output folder, so at least one argument is required; with only
        // that one the loop below runs zero times and just the listing is printed.
        string output = args[0];
        foreach (string file in args.Skip(1))
        {
            // A non-negative result is the plug-in index that every following static archive call
            // for this file must be given.
            int index = susie.ArchiveIsSupported(file);
            if (index >= 0)
            {
                int count = SusieCenterControl.SOLTATORCenterControl_OpenArchiveInfoFromFile(index, file);
                for (int i = 0; i < count; i++)
                {
                    var info = new SusieCenterControl.SusieFileInfo();
                    SusieCenterControl.SOLTATORCenterControl_GetArchiveInfo(index, ref info, i);
                    // SetFileData selects the entry at info.position and returns its size, which
                    // GetFileData then copies into the buffer.
                    var data = new byte[SusieCenterControl.SOLTATORCenterControl_SetFileData(index, file, info.position)];
                    SusieCenterControl.SOLTATORCenterControl_GetFileData(index, data);
                    // The entry's stored folder is kept, so "sub/" and "a.txt" under output "out"
                    // become out/sub/a.txt; CreateDirectory below makes that folder first.
                    string target = Path.Combine(output, info.path, info.filename);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, data);
                    Console.WriteLine(file + ": " + info.path + info.filename + " (" + info.filesize + " bytes) -> " + target);
                }
                // The archive listing is closed before the next file reuses the same plug-in
                // index.
                SusieCenterControl.SOLTATORCenterControl_CloseArchiveInfo(index);
                continue;
            }
            byte[] bytes = File.ReadAllBytes(file);
            index = susie.ImportIsSupportes(file, bytes);
            if (index < 0)
            {
                Console.WriteLine(file + ": no plug-in reads it");
                continue;
            }
            // The plug-in returns the size of a complete bitmap file, which is why Bitmap can read
            // the filled buffer straight from a stream below.
            var bmp = new byte[SusieCenterControl.SOLTATORCenterControl_SetPictureFile(index, bytes, (uint)bytes.Length)];
            SusieCenterControl.SOLTATORCenterControl_GetPictureFile(index, bmp);
            string png = Path.Combine(output, Path.GetFileNameWithoutExtension(file) + ".png");
            Directory.CreateDirectory(output);
            using (var bitmap = new Bitmap(new MemoryStream(bmp)))
                bitmap.Save(png, ImageFormat.Png);
            Console.WriteLine(file + ": picture -> " + png);
        }
        SusieCenterControl.SOLTATORCenterControl_FreeLibrary();
    }
}
