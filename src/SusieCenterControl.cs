/*
 * Loads plugin DLLs through a native bridge library, builds extension lists and file-dialog filter
 * strings from what each plugin reports, and picks the loaded plugin that accepts a given image or
 * archive. Init scans a folder for .spi files and hands each to ADDSusiePlugin, which registers it
 * with the bridge and reads its version, name and extension/description pairs.
 * MakeArchiveExtension and MakeImportExtension then split those patterns into extensions2 and the
 * shared lists. The position of a plugin in susieControls is the index given to the bridge calls,
 * and the support checks read extensions2, so both Make methods must run after loading and before
 * those checks.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using SOLTATOR.CommonClass;


namespace SOLTATOR.SusieControl
{
    public class SusieCenterControl
    {
        /// <summary>
        /// Per-plugin record; extensions and extensionExplanations are filled in pairs, so the same
        /// position in each belongs to one entry.
        /// </summary>
        public class SusieControl
        {
            public String versionString;	//バージョン文字列
            public String pluginName;       //プラグイン名
            /// <summary>
            /// Raw pattern strings as the plugin reports them, possibly several joined by
            /// semicolons, for example "*.pi;*.pic".
            /// </summary>
            public ArrayList extensions = new ArrayList();	//画像フォーマットの拡張子
            /// <summary>
            /// Stays empty until MakeArchiveExtension or MakeImportExtension runs for this plugin's
            /// version string, and only those two fill it.
            /// </summary>
            public ArrayList extensions2 = new ArrayList();	//画像フォーマットの拡張子（formatを外したもの）
            public ArrayList extensionExplanations = new ArrayList();	//画像フォーマットの拡張子の説明
        }
        /// <summary>
        /// Passed both as the StringBuilder capacity and as bufSize to the bridge, so the two must
        /// stay equal.
        /// </summary>
        private const int PLUGIN_INFO_BUFSIZE		=1024;	// プラグイン情報用のバッファサイズ

        /// <summary>
        /// Counts only plugins that the bridge accepted, so it always equals susieControls.Count
        /// and is the index the next plugin receives.
        /// </summary>
        public int	susieControlNumber=0;	//プラグイン数

		//ブリッジDLLの関数
		[DllImport("SOLTATORSusie.dll")]
		public static extern int SOLTATORCenterControl_SetDLL( string filePath );
		[DllImport("SOLTATORSusie.dll")]
		public static extern int SOLTATORCenterControl_GetPluginInfo(int soltatorCenterControlIndex, int infoNo, StringBuilder buffer, int bufSize);
		[DllImport("SOLTATORSusie.dll")]
		public static extern int SOLTATORCenterControl_OpenArchiveInfoFromFile(int soltatorCenterControlIndex, string filePath);
		[DllImport("SOLTATORSusie.dll")]
		public static extern void SOLTATORCenterControl_CloseArchiveInfo(int soltatorCenterControlIndex);
		[DllImport("SOLTATORSusie.dll")]
		public static extern void SOLTATORCenterControl_GetArchiveInfo(int soltatorCenterControlIndex, ref SusieFileInfo susieFileInfo, Int32 index);
		[DllImport("SOLTATORSusie.dll")]
		public static extern int SOLTATORCenterControl_IsSupported(int soltatorCenterControlIndex, String filePath, byte[] dw);
		[DllImport("SOLTATORSusie.dll")]
		public static extern UInt32 SOLTATORCenterControl_SetFileData(int soltatorCenterControlIndex, string filePath, UInt32 position);
		/// <summary>
		/// Neither GetFileData nor GetPictureFile takes a length, so the caller must allocate the
		/// byte array large enough beforehand.
		/// </summary>
		[DllImport("SOLTATORSusie.dll")]
		public static extern void SOLTATORCenterControl_GetFileData(int soltatorCenterControlIndex, byte[] data);
		[DllImport("SOLTATORSusie.dll")]
		public static extern int SOLTATORCenterControl_SetPictureFile(int soltatorCenterControlIndex, byte[] data, UInt32 dataSize);
		[DllImport("SOLTATORSusie.dll")]
		public static extern void SOLTATORCenterControl_GetPictureFile(int soltatorCenterControlIndex, byte[] data);
		[DllImport("SOLTATORSusie.dll")]
		public static extern void SOLTATORCenterControl_FreeLibrary();

        public ArrayList susieControls = new ArrayList();	//読み込んだプラグイン
        public ArrayList archiveExtensions = new ArrayList();	//書庫ファイルの拡張子
        public ArrayList susieImportExtensions = new ArrayList();	//プラグインで取り込める画像の拡張子
        public ArrayList AllImportExtension = new ArrayList();	//取り込める全ての画像の拡張子

		public SusieCenterControl()
		{
		}

        /// <summary>
        /// 指定したフィルタプラグインを読み込む
        /// </summary>
        /// <param name="filePath">読み込むファイルのフルパス</param>
        /// <returns>読み込んだ別プラグインの場合にtrueを返す</returns>
        public Boolean ADDSusiePlugin(string filePath)
        {
            SusieControl susieControl;
            // One buffer is reused for every info query, and each result is copied out with
            // ToString before the next call.
            StringBuilder bufString = new StringBuilder(PLUGIN_INFO_BUFSIZE);	//情報読み取り用の文字列

            //プラグイン読み込みに失敗した場合にはfalse
            int retPlugin = SOLTATORCenterControl_SetDLL(filePath);
            // A rejected DLL leaves no entry and does not advance susieControlNumber, so the
            // indices of later plugins stay gapless.
            if(retPlugin == 0)
                return false;
           
            susieControl = new SusieControl();


            //バージョンを取得
            SOLTATORCenterControl_GetPluginInfo(susieControlNumber,0, bufString, PLUGIN_INFO_BUFSIZE );
            susieControl.versionString = bufString.ToString();

            //プラグイン名を取得
            SOLTATORCenterControl_GetPluginInfo(susieControlNumber,1, bufString, PLUGIN_INFO_BUFSIZE );
            susieControl.pluginName = bufString.ToString();

            //拡張子情報とその説明を取得
            int i = 0;
            // Info number 0 is the version and 1 is the name, and from 2 on they come in
            // pattern/description pairs. For i=0 the loop asks for 2 and 3, for i=1 it asks for 4
            // and 5, and it stops at the first pattern query that returns 0.
            while(true)
            {
                int ret = SOLTATORCenterControl_GetPluginInfo(susieControlNumber,i*2 + 2, bufString, PLUGIN_INFO_BUFSIZE );
                if(ret == 0)	break;
                susieControl.extensions.Add(bufString.ToString());

                SOLTATORCenterControl_GetPluginInfo(susieControlNumber,i*2 + 3, bufString, PLUGIN_INFO_BUFSIZE );
                susieControl.extensionExplanations.Add(bufString.ToString());
                i++;
            }

            susieControls.Add(susieControl);	//Listに追加
            susieControlNumber++;		//読み込んだプラグイン数を増やしておく

            return true;
        }

        public void MakeArchiveExtension()
        {
            for(int i=0;i<this.susieControlNumber;i++)
            {
                SusieControl susieControl = (SusieControl)susieControls[i];
                // Plugins reporting "00AM" are the ones whose extensions go into archiveExtensions
                // and are used by ArchiveIsSupported.
                if(susieControl.versionString=="00AM")
                {
                    foreach(string extensionString in susieControl.extensions)
                    {
                        ArrayList exts = GetExtensionFromExtensionString(extensionString);
                        susieControl.extensions2.AddRange(exts);
                        this.archiveExtensions.AddRange(exts);
                    }
                }
            }
        }

        /// <summary>
        /// Splits a pattern string at each ";" and keeps the lowercased extension of each piece.
        /// "*.LZH;*.lha" gives ".lzh" and ".lha". An empty string gives an empty list. A trailing
        /// ";" ends the loop without adding an empty piece. A piece without a dot adds "".
        /// </summary>
        public ArrayList GetExtensionFromExtensionString(String extensionString)
        {
            ArrayList extensions = new ArrayList();

            int i=0;
            while(true)
            {
                // Reached when the previous piece ended with a ";" at the very end of the string,
                // or when the input was empty.
                if(i==extensionString.Length) break;
                string ex;
                int num = extensionString.IndexOf(";", i);
                if(num==-1)
                {
                    ex = extensionString.Substring(i,extensionString.Length-i);
                    ex = Path.GetExtension(ex.ToLower());
                    extensions.Add(ex);
                    break;
                }
                ex = extensionString.Substring(i,num-i);
                ex = Path.GetExtension(ex.ToLower());
                extensions.Add(ex);
                i = num+1;
            }

            return extensions;
        }

        /// <summary>
        /// SusieCenterControlを初期化する。プラグインはこのプログラムのあるフォルダにあるとする。
        /// </summary>
        public void Init()
        {
            //アプリケーション起動パス取得
            string folder = Path.GetDirectoryName( Application.ExecutablePath );

            // GetFiles lists only the folder's top level, so plugins in subfolders are not loaded.
            DirectoryInfo dir = new DirectoryInfo(folder);
            // ../以下の全ファイル/フォルダを取得できる
            foreach(FileInfo fileInfo in dir.GetFiles())
            {
                // Lowercasing makes the match case-insensitive, so ".SPI" is loaded as well.
                if(fileInfo.Extension.ToLower() == ".spi")
                {
                    this.ADDSusiePlugin(fileInfo.FullName);
                }
            }
            // Both Make methods run only after every plugin is loaded, because they walk the full
            // list.
            MakeArchiveExtension();
            MakeImportExtension();
        }


        public void Init(string folder)
        {
            // Throws if the folder does not exist, because nothing here catches the exception.
            DirectoryInfo dir = new DirectoryInfo(folder);
            // ../以下の全ファイル/フォルダを取得できる
            foreach(FileInfo fileInfo in dir.GetFiles())
            {
                if(fileInfo.Extension.ToLower() == ".spi")
                {
                    this.ADDSusiePlugin(fileInfo.FullName);
                }
            }
            MakeArchiveExtension();
            MakeImportExtension();
        }

        public void MakeImportExtension()
        {
            for(int i=0;i<this.susieControlNumber;i++)
            {
                SusieControl susieControl = (SusieControl)susieControls[i];
                if(susieControl.versionString=="00IN")
                {
                    foreach(string extensionString in susieControl.extensions)
                    {
                        ArrayList exts = GetExtensionFromExtensionString(extensionString);
                        susieControl.extensions2.AddRange(exts);
                        this.susieImportExtensions.AddRange(exts);
                    }
                }
            }
            // The built-in extensions come first, followed by those of the "00IN" plugins, in
            // plugin order.
            this.AllImportExtension.AddRange(new string[]{".jpg",".jpeg",".gif",".png",".bmp",".tiff",".ico"});
            this.AllImportExtension.AddRange(this.susieImportExtensions);
        }

        /// <summary>
        /// 登録されているSUSIEプラグインから取り込める画像のファイルフィルタを作成して返す
        /// </summary>
        /// <returns>取り込み用画像ファイルフィルタ</returns>
        public string MakeDialogImportFilter()
        {
            // The result has the "description|pattern|description|pattern" form that file dialogs
            // take. The first entry combines everything, and each extension gets "*" before it, so
            // ".pi" becomes ";*.pi".
            string filter = "全ての画像ファイル|*.jpg;*.jpeg;*.gif;*.png;*.bmp;*.tiff;*.ico";
            foreach(string ex in this.susieImportExtensions)
            {
                filter = filter + ";*" + ex;
            }

            for(int i=0;i<susieControlNumber;i++)
            {
                SusieControl susieControl = (SusieControl)susieControls[i];
                if(susieControl.versionString=="00IN")
                {
                    for(int j=0;j<susieControl.extensions.Count;j++)
                    {
                        // Appends one dialog entry per pattern, using the raw pattern rather than
                        // extensions2. A plugin reporting "PI files" and "*.pi" adds "|PI
                        // files|*.pi".
                        filter = filter + "|" + susieControl.extensionExplanations[j] + "|" + susieControl.extensions[j];
                    }
                }
            }
            return filter;
        }

        /// <summary>
        /// 登録されているSUSIEプラグインから取り込める書庫ファイルのファイルフィルタを作成して返す
        /// </summary>
        /// <returns>取り込み用書庫ファイルフィルタ</returns>
        public string MakeDialogArchiveFilter()
        {
            // Same layout as the image filter, with fixed ZIP and LZH entries placed before the
            // plugin entries.
            string filter = "全ての書庫ファイル|*.zip;*.lzh";
            foreach(string ex in this.archiveExtensions)
            {
                filter = filter + ";*" + ex;
            }
            filter = filter + "|ZIP|*.zip";
            filter = filter + "|LZH|*.lzh";

            for(int i=0;i<susieControlNumber;i++)
            {
                SusieControl susieControl = (SusieControl)susieControls[i];
                if(susieControl.versionString=="00AM")
                {
                    for(int j=0;j<susieControl.extensions.Count;j++)
                    {
                        filter = filter + "|" + susieControl.extensionExplanations[j] + "|" + susieControl.extensions[j];
                    }
                }
            }
            return filter;
        }

        /// <summary>
        /// 取り込みが可能かを返す。
        /// </summary>
        public int ImportIsSupportes(String filePath, Byte[] imageData)
        {
            int returnNum;

            //ヘッダの2000バイトをバイト配列に書き込み（一致判定に2000バイト必要）
            System.IO.MemoryStream ms;
            // The header passed to the plugin is always exactly 2000 bytes. Longer data is cut to
            // its first 2000 bytes, and shorter data is written into a zeroed 2000-byte array, so
            // a 500-byte image is followed by 1500 zeros.
            if (imageData.Length > 2000)
                ms = new System.IO.MemoryStream(imageData, 0, 2000);
            else
            {
                ms = new System.IO.MemoryStream(new Byte[2000]);
                ms.Write(imageData, 0, imageData.Length);
            }
            //各プラグインのIsSupported

            for(int i=0;i<susieControlNumber;i++)
            {
                SusieControl susieControl = (SusieControl)susieControls[i];
                if(susieControl.versionString=="00IN")
                {
                    // A plugin's content check runs only if the file's extension appears in its
                    // extensions2, so an empty extensions2 (Make methods not run) skips every
                    // plugin.
                    if(StaticFunctions.CheckExtension(Path.GetExtension(filePath) , susieControl.extensions2))
                    {
                        returnNum = SOLTATORCenterControl_IsSupported(i, filePath, ms.ToArray());
                        if(returnNum != 0)
                        {
                            // Returns the first matching plugin in load order. That number is also
                            // its bridge index, which callers can use for later bridge calls.
                            return i;
                        }
                    }
                }
            }
            return -1;
        }
		

        /// <summary>
        /// 渡された書庫ファイルをサポートしているかを返す。ヘッダデータを取得して行う
        /// </summary>
        /// <param name="filePath">書庫ファイルのファイル名</param>
        /// <returns>-1か書庫ファイルがサポートされているプラグインの配列</returns>
        public int ArchiveIsSupported(String filePath)
        {
            int returnNum;

            //ヘッダの2000バイトをバイト配列に書き込み（一致判定に2000バイト必要）
            Byte[] data = new Byte[2000];

            Stream stream;
            FileInfo fileInfo = new FileInfo(filePath);
            try
            {
                // FileShare.ReadWrite lets the header be read even while another process has the
                // file open for writing. If opening fails, the file is reported as unsupported.
                stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch
            {
                return -1;
            }
            //ファイルからデータを読み込み
            if (stream.Length < 2000)
                stream.Read(data, 0, (int)stream.Length);
            else
                stream.Read(data, 0, 2000);
            stream.Close();

            //各プラグインのIsSupported
            for(int i=0;i<this.susieControlNumber;i++)
            {
                SusieControl susieControl = (SusieControl)susieControls[i];
                if(susieControl.versionString=="00AM")
                {
                    if(StaticFunctions.CheckExtension(Path.GetExtension(filePath) , susieControl.extensions2))
                    {
                        returnNum = SOLTATORCenterControl_IsSupported(i, filePath, data);
                        if(returnNum != 0)
                        {
                            // Despite the summary, this returns a single index: that of the first
                            // "00AM" plugin that accepts the file, or -1 if none does.
                            return i;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// ファイル情報を格納するファイル用の構造体
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi, Pack = 1)]
            public struct SusieFileInfo {
            /// <summary>
            /// The layout must match the native structure byte for byte, since it is passed by ref
            /// to GetArchiveInfo. With Pack=1 and fixed ANSI strings of 8, 200 and 200 bytes, it
            /// spans 428 bytes. Longer strings are cut to fit the fixed fields.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=8)]
            public string method;		//圧縮メソッド
            public UInt32 position;		//ファイル上での位置
            public UInt32 compsize;		//圧縮後のサイズ
            public UInt32 filesize;		//元のサイズ
            public Int32 timestamp;		//最終更新日時(日時を計算した数値)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=200)]
            public string path;		//相対パス
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=200)]
            public string filename;		//ファイルネーム
            public UInt32 crc;			//CRC
		};
    }
}
