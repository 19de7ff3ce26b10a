/*
 * Checks online for a newer software package and opens an update form when the locally recorded
 * package number differs. Main first asks WinINet whether a connection exists, then downloads a
 * web page and uses GetStr twice to pull out a download link and the package number inside it. It
 * compares that number with lines of a local record file. The connection form appears when the
 * machine is offline or the page download throws; the update form appears when no recorded number
 * matches. The exit code is 1 for the offline and no-record-file paths and 0 otherwise.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace UpdateNotification
{
    static class Program
    {
        /// <summary>
        /// Bit flags that InternetGetConnectedState may set in its output value; Main tests four of
        /// them one by one.
        /// </summary>
        enum InternetConnectionType : uint
        {
            INTERNET_CONNECTION_MODEM = 0x1,
            INTERNET_CONNECTION_LAN = 0x2,
            INTERNET_CONNECTION_PROXY = 0x4,
            INTERNET_CONNECTION_MODEM_BUSY = 0x8,
            INTERNET_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40,
        }

        [DllImport("winInet.dll")]
        static extern bool InternetGetConnectedState(ref int Flag, int dwReserved);

        /// <summary>
        /// Returns the text between the last FirstStr that ends before the first SecondStr and that
        /// SecondStr, or to the end of TxtStr when SecondStr is empty. It returns "" when either
        /// marker is missing.
        /// </summary>
        static string GetStr(string TxtStr, string FirstStr, string SecondStr)
        {
            int iEpos = 0;
            if (SecondStr.Length != 0)
            {
                iEpos = TxtStr.IndexOf(SecondStr, 0);
                if (iEpos == -1 || iEpos >= TxtStr.Length)
                {
                    return "";
                }
            }
            else
            {
                iEpos = TxtStr.Length;
            }

            // iBpos starts at -1 so that the first search begins at index 0.
            int iBpos = -1;
            int iLastBpos = -1;

            while (true)
            {
                // The count keeps each search inside the text before iEpos, so a FirstStr that
                // overlaps the end marker is never taken.
                iBpos = TxtStr.IndexOf(FirstStr, iBpos + 1, iEpos - iBpos - 1);
                if (iBpos == -1)
                {
                    break;
                }
                else
                {
                    iLastBpos = iBpos;
                }
            }

            if (iLastBpos == -1)
            {
                return "";
            }

            // For "a=1;a=2;END" with "a=" and "END", iEpos is 8 and the last "a=" is at 4, so
            // Substring(6, 2) returns "2;".
            return TxtStr.Substring(iLastBpos + FirstStr.Length, iEpos - iLastBpos - FirstStr.Length);
        }

        static int GetVersionNumber(string url)
        {
            return 0;
        }

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Form1 f1 = new Form1();
            Form3 f3 = new Form3();

            int iFlags = 0;
            string strDescription = "";

            // The flags are filled in only when a connection is reported.
            if (!InternetGetConnectedState(ref iFlags, 0))
            {
                Application.Run(f3);
                return 1;
            }
            else
            {
                if ((iFlags & (int)InternetConnectionType.INTERNET_CONNECTION_MODEM) != 0)
                {
                    strDescription += " Connect by MODEM \n";
                }
                if ((iFlags & (int)InternetConnectionType.INTERNET_CONNECTION_LAN) != 0)
                {
                    strDescription += "Connect by LAN  \n";
                }
                if ((iFlags & (int)InternetConnectionType.INTERNET_CONNECTION_PROXY) != 0)
                {
                    strDescription += "Connect by PROXY \n";
                }
                if ((iFlags & (int)InternetConnectionType.INTERNET_CONNECTION_MODEM_BUSY) != 0)
                {
                    strDescription += " MODEM is busy  \n";
                }
            }

            string strUrl = "http://www8.hp.com/us/en/campaigns/hpsupportassistant/pc-diags.html";
            string strSPVersion = "";

            WebClient client = new WebClient();
            client.Credentials = CredentialCache.DefaultCredentials; //指定网络证书
            Byte[] data;
            // A page that cannot be fetched is treated as offline.
            try
            {
                data = client.DownloadData(strUrl);       //下载数据
            }
            catch (WebException)
            {
                Application.Run(f3);
                return 1;
            }
            string strResult = Encoding.UTF8.GetString(data);    //缓冲编码，解决乱码问题
            // This keeps the text after the last href=" before the marker, which should be the
            // link's URL plus its closing quote.
            string strExeUrl = GetStr(strResult, "href=\"", "data-metrics-title=\"download-4-in-1-key\">");
            // The ".exe\"" end marker matches the closing quote kept by the first call.
            strSPVersion = GetStr(strExeUrl, "sp", ".exe\"");

            // The record file under BIOS is preferred over ver.txt. When neither file exists, the
            // program exits with 1 and shows no form.
            string strFilePath = Environment.CurrentDirectory + @"\BIOS\UpdateNotification.bin";
            if (!File.Exists(strFilePath))
            {
                strFilePath = Environment.CurrentDirectory + @"\ver.txt";
                if (!File.Exists(strFilePath))
                {
                    return 1;
                }
            }

            bool bExistsVer = false;

            string[] strLines = File.ReadAllLines(strFilePath, Encoding.Default);
            foreach (string s in strLines)
            {
                // An empty end marker makes this the text after the last marker to the end of the
                // line.
                string strRecordedVersion = GetStr(s, "SoftPaq Number: SP", "");
                // Any difference, including an empty page result against a recorded number, shows
                // the update form.
                if (strRecordedVersion.Length != 0 && strRecordedVersion.CompareTo(strSPVersion) == 0)
                {
                    bExistsVer = true;
                    break;
                }
            }

            // Only a match on some line keeps the update form hidden.
            if (!bExistsVer)
            {
                Application.Run(f1);
            }

            return 0;
        }

    }
}
