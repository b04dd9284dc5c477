using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MakimaBang
{
    /// <summary>
    /// This class plays a sound file through Windows' MCI command strings in winmm. Each call says
    /// whether MCI accepted it, and LastError tells why the last refused one failed.
    /// </summary>
    internal static class Mci
    {
        // CharSet.Auto binds mciSendStringW on Windows, and the plain name with UTF-8 elsewhere.
        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern int mciSendString(string command, StringBuilder returnString, int returnLength, IntPtr callback);

        public static string LastError { get; private set; } = "";

        /// <summary>
        /// This opens the file as waveaudio under the alias and sets its volume from 0..1 to MCI's
        /// 0..1000. A refused volume is kept in LastError but does not undo the open.
        /// </summary>
        public static bool Open(string alias, string path, float volume)
        {
            if (!Send("open \"" + path + "\" type waveaudio alias " + alias)) return false;
            int level = (int)Math.Round(Math.Clamp(volume, 0f, 1f) * 1000f);
            Send("setaudio " + alias + " volume to " + level);
            return true;
        }

        // Each play starts from the beginning, so a shot cuts off the sound of the last one.
        public static bool Play(string alias) => Send("play " + alias + " from 0");

        public static bool Close(string alias) => Send("close " + alias);

        private static bool Send(string command)
        {
            int code = mciSendString(command, null, 0, IntPtr.Zero);
            LastError = code == 0 ? "" : "MCI error " + code + " on \"" + command + "\"";
            return code == 0;
        }
    }
}
