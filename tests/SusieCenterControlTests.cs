/*
 * Exercises SusieCenterControl with two plug-in files expected in the test output folder, one
 * reading PPM pictures and one reading tar archives. xUnit builds a new instance per test, so each
 * test gets its own temporary folder from the constructor, and Dispose releases the loaded
 * plug-ins before deleting it. Inputs are generated in memory, a 2x2 PPM and tar archives
 * assembled by Tar, so expected names, sizes and pixels are known exactly. Plug-ins are located by
 * version string rather than by load position.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using SOLTATOR.SusieControl;
using Xunit;

public class SusieCenterControlTests : IDisposable
{
    static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    // A 2x2 picture: red, green on the top row; blue, white below.
    static readonly byte[] Ppm = Encoding.ASCII.GetBytes("P6\n# 2x2\n2 2\n255\n")
        .Concat(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 }).ToArray();

    public SusieCenterControlTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        // Plug-ins are released before the folder is deleted, because plug-in files copied into it
        // may still be loaded.
        SusieCenterControl.SOLTATORCenterControl_FreeLibrary();
        Directory.Delete(folder, true);
    }

    string Write(string name, byte[] data)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    SusieCenterControl InitWithPlugins()
    {
        File.Copy(Path.Combine(Output, "ifppm.spi"), Path.Combine(folder, "ifppm.spi"));
        // The upper-case copy name checks that loading does not depend on the case of the file
        // name, and the text file with the same ending checks that a non-plug-in is skipped.
        File.Copy(Path.Combine(Output, "axtar.spi"), Path.Combine(folder, "AXTAR.SPI"));
        Write("notaplugin.spi", Encoding.ASCII.GetBytes("no plug-in"));
        var control = new SusieCenterControl();
        control.Init(folder);
        return control;
    }

    static int IndexOf(SusieCenterControl control, string version)
    {
        // Returns -1 when no loaded plug-in reports that version.
        return control.susieControls.Cast<SusieCenterControl.SusieControl>().ToList().FindIndex(c => c.versionString == version);
    }

    // An uncompressed ustar archive of regular files.
    static byte[] Tar(params (string name, byte[] data)[] files)
    {
        var tar = new MemoryStream();
        foreach (var (name, data) in files)
        {
            // Field offsets are the ustar ones: name 0, mode 100, size 124, time 136, checksum
            // 148, type 156, magic and version 257.
            var header = new byte[512];
            Action<int, string> put = (at, text) => Encoding.ASCII.GetBytes(text, 0, text.Length, header, at);
            put(0, name);
            put(100, "0000644");
            // Size is 11 octal digits; a 600-byte entry gives "00000001130".
            put(124, Convert.ToString(data.Length, 8).PadLeft(11, '0'));
            put(136, "14000000000");
            put(148, "        ");
            put(156, "0");
            put(257, "ustar\0" + "00");
            put(148, Convert.ToString(header.Sum(b => b), 8).PadLeft(6, '0'));
            tar.Write(header, 0, 512);
            tar.Write(data, 0, data.Length);
            // Pads with zeros to the next 512-byte block: a header plus 5 bytes is 517, and (517 +
            // 511) / 512 * 512 gives 1024.
            tar.SetLength((tar.Length + 511) / 512 * 512);
            // Extending the length leaves the position where the data ended, so it is moved to the
            // end for the next header.
            tar.Position = tar.Length;
        }
        // Two zero blocks mark the end of the archive.
        tar.SetLength(tar.Length + 1024);
        return tar.ToArray();
    }

    [Fact]
    public void ExtensionStringsSplitIntoLowercaseExtensions()
    {
        var control = new SusieCenterControl();
        // Entries are split on ';', the "*" is dropped and the result lower-cased; an empty
        // trailing entry yields nothing.
        Assert.Equal(new[] { ".jpg", ".jpeg" }, control.GetExtensionFromExtensionString("*.JPG;*.jpeg").Cast<string>());
        Assert.Equal(new[] { ".ppm" }, control.GetExtensionFromExtensionString("*.ppm;").Cast<string>());
        Assert.Empty(control.GetExtensionFromExtensionString(""));
    }

    [Fact]
    public void InitLoadsThePluginsOfAFolder()
    {
        var control = InitWithPlugins();

        // Two, not three: the non-plug-in file takes no slot.
        Assert.Equal(2, control.susieControlNumber);
        var image = (SusieCenterControl.SusieControl)control.susieControls[IndexOf(control, "00IN")];
        var archive = (SusieCenterControl.SusieControl)control.susieControls[IndexOf(control, "00AM")];
        Assert.Equal("PPM image plug-in (stand-in)", image.pluginName);
        Assert.Equal(new[] { "*.ppm" }, image.extensions.Cast<string>());
        Assert.Equal(new[] { "PPM image" }, image.extensionExplanations.Cast<string>());
        Assert.Equal("tar archive plug-in (stand-in)", archive.pluginName);
        Assert.Equal(new[] { "*.tar" }, archive.extensions.Cast<string>());
        Assert.Equal(new[] { "tar archive" }, archive.extensionExplanations.Cast<string>());
        Assert.Equal(new[] { ".tar" }, control.archiveExtensions.Cast<string>());
        Assert.Equal(new[] { ".ppm" }, control.susieImportExtensions.Cast<string>());
        // The built-in picture extensions come first, followed by those the plug-ins add.
        Assert.Equal(new[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tiff", ".ico", ".ppm" }, control.AllImportExtension.Cast<string>());
    }

    [Fact]
    public void InitWithoutAFolderLoadsThePluginsBesideTheProgram()
    {
        // Application.ExecutablePath is the test host's here, so the example program, which lies
        // beside the plug-ins, runs Init() in a process of its own.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "SusieExample.exe") + "\" \"" + folder + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using (var example = Process.Start(start))
        {
            // Output is read to the end before WaitForExit so that a full pipe cannot block the
            // child process.
            string printed = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Assert.Contains("00IN PPM image plug-in (stand-in)", printed);
            Assert.Contains("00AM tar archive plug-in (stand-in)", printed);
        }
    }

    [Fact]
    public void AFileThatIsNoPluginTakesNoIndex()
    {
        var control = new SusieCenterControl();

        // A rejected file returns false without consuming an index, so the real plug-in added next
        // lands at position 0.
        Assert.False(control.ADDSusiePlugin(Write("notaplugin.spi", new byte[] { 1, 2, 3 })));
        Assert.True(control.ADDSusiePlugin(Path.Combine(Output, "ifppm.spi")));
        Assert.Equal(1, control.susieControlNumber);
        Assert.Equal("00IN", ((SusieCenterControl.SusieControl)control.susieControls[0]).versionString);
    }

    [Fact]
    public void FreeLibraryUnloadsEveryPlugin()
    {
        // The archive plug-in is loaded through a discarded control, then released by the static
        // FreeLibrary; the fresh control's first entry must be the picture plug-in.
        new SusieCenterControl().ADDSusiePlugin(Path.Combine(Output, "axtar.spi"));
        SusieCenterControl.SOLTATORCenterControl_FreeLibrary();
        var control = new SusieCenterControl();
        control.ADDSusiePlugin(Path.Combine(Output, "ifppm.spi"));

        Assert.Equal("00IN", ((SusieCenterControl.SusieControl)control.susieControls[0]).versionString);
    }

    [Fact]
    public void ImportFilterListsEveryImageFormat()
    {
        // The filter alternates label and pattern: the combined list of all picture extensions
        // comes first, then one pair per plug-in format.
        Assert.Equal("全ての画像ファイル|*.jpg;*.jpeg;*.gif;*.png;*.bmp;*.tiff;*.ico;*.ppm|PPM image|*.ppm",
            InitWithPlugins().MakeDialogImportFilter());
    }

    [Fact]
    public void ArchiveFilterListsEveryArchiveFormat()
    {
        Assert.Equal("全ての書庫ファイル|*.zip;*.lzh;*.tar|ZIP|*.zip|LZH|*.lzh|tar archive|*.tar",
            InitWithPlugins().MakeDialogArchiveFilter());
    }

    [Fact]
    public void ImportIsSupportesFindsThePluginThatReadsAPicture()
    {
        var control = InitWithPlugins();
        int image = IndexOf(control, "00IN");

        // Both extension and content must be accepted: upper-case ".PPM" still matches, text in a
        // .ppm file and PPM bytes in a .txt file both give -1.
        Assert.Equal(image, control.ImportIsSupportes(Write("a.ppm", Ppm), Ppm));
        Assert.Equal(image, control.ImportIsSupportes(Write("B.PPM", Ppm), Ppm));
        var text = Encoding.ASCII.GetBytes("not a picture");
        Assert.Equal(-1, control.ImportIsSupportes(Write("c.ppm", text), text));
        Assert.Equal(-1, control.ImportIsSupportes(Write("d.txt", Ppm), Ppm));
    }

    [Fact]
    public void ArchiveIsSupportedFindsThePluginThatReadsAnArchive()
    {
        var control = InitWithPlugins();

        Assert.Equal(IndexOf(control, "00AM"), control.ArchiveIsSupported(Write("a.tar", Tar(("a.txt", new byte[] { 1 })))));
        // A missing file yields -1 instead of an exception.
        Assert.Equal(-1, control.ArchiveIsSupported(Path.Combine(folder, "missing.tar")));
        // An archive that another program holds open for writing is still read.
        string held = Write("b.tar", Tar(("b.txt", new byte[] { 2 })));
        // The holding stream has write access and shares only reading, so ArchiveIsSupported
        // succeeds only if its own open does not demand exclusive write access.
        using (new FileStream(held, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            Assert.Equal(IndexOf(control, "00AM"), control.ArchiveIsSupported(held));
    }

    [Fact]
    public void ArchiveEntriesAreListedAndExtracted()
    {
        var control = InitWithPlugins();
        var files = new[] { ("sub/a.txt", Encoding.ASCII.GetBytes("first")), ("sub/b.bin", new byte[600]) };
        // At 600 bytes the second entry spans two blocks; a non-zero last byte makes truncation at
        // 512 or a zero-filled read fail the comparison.
        files[1].Item2[599] = 7;
        string path = Write("files.tar", Tar(files));
        int index = control.ArchiveIsSupported(path);

        Assert.Equal(2, SusieCenterControl.SOLTATORCenterControl_OpenArchiveInfoFromFile(index, path));
        for (int i = 0; i < 2; i++)
        {
            var info = new SusieCenterControl.SusieFileInfo();
            SusieCenterControl.SOLTATORCenterControl_GetArchiveInfo(index, ref info, i);
            Assert.Equal("sub/", info.path);
            // Substring(4) drops "sub/", which the plug-in reports separately in path.
            Assert.Equal(files[i].Item1.Substring(4), info.filename);
            Assert.Equal((uint)files[i].Item2.Length, info.filesize);

            var data = new byte[SusieCenterControl.SOLTATORCenterControl_SetFileData(index, path, info.position)];
            SusieCenterControl.SOLTATORCenterControl_GetFileData(index, data);
            Assert.Equal(files[i].Item2, data);
        }
        SusieCenterControl.SOLTATORCenterControl_CloseArchiveInfo(index);
    }

    [Fact]
    public void APictureIsDecodedIntoABitmap()
    {
        var control = InitWithPlugins();
        int index = control.ImportIsSupportes(Write("a.ppm", Ppm), Ppm);

        // Decoding uses the same index that ImportIsSupportes returned.
        var bmp = new byte[SusieCenterControl.SOLTATORCenterControl_SetPictureFile(index, Ppm, (uint)Ppm.Length)];
        SusieCenterControl.SOLTATORCenterControl_GetPictureFile(index, bmp);
        using (var bitmap = new Bitmap(new MemoryStream(bmp)))
        {
            Assert.Equal(new Size(2, 2), bitmap.Size);
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            // Lime, not Green, because Color.Green is 0,128,0 while the second pixel is 0,255,0.
            Assert.Equal(Color.Lime.ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(0, 1).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
        }
    }
}
