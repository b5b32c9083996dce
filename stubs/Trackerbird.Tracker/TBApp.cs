// Stand-in for the vendor's Trackerbird.Tracker library and its collection server: no network.
// Accepted events are held and delivered on Sync, on Stop, or at once while auto-sync is on;
// delivering appends a line an event to TB_Sent.txt, which stands for what the server received.
// The bool flags of the calls change nothing here.
using System.Collections.Generic;
using System.IO;

namespace Trackerbird.Tracker
{
    public static class TBApp
    {
        static bool _started = false;
        static bool _autoSync = false;
        static List<string> _held = new List<string>();

        public static GenericReturn Start(bool wait, bool flag)
        {
            if (!TBConfig.Created)
            {
                return GenericReturn.TB_NO_CONFIG;
            }
            _started = true;
            _autoSync = false;
            return GenericReturn.TB_SUCCESS;
        }

        public static GenericReturn Stop(bool wait)
        {
            GenericReturn result = Sync(wait);
            _started = false;
            return result;
        }

        public static GenericReturn StartAutoSync(bool on)
        {
            if (!_started)
            {
                return GenericReturn.TB_NOT_STARTED;
            }
            _autoSync = on;
            return on ? Sync(false) : GenericReturn.TB_SUCCESS;
        }

        public static GenericReturn Sync(bool wait)
        {
            if (!_started)
            {
                return GenericReturn.TB_NOT_STARTED;
            }
            if (_held.Count > 0)
            {
                File.AppendAllLines(Path.Combine(TBConfig.FilePath, "TB_Sent.txt"), _held);
                _held.Clear();
            }
            return GenericReturn.TB_SUCCESS;
        }

        /// <summary>
        /// The stand-in keeps no sessions: any session ID but an empty one is taken as stopped.
        /// </summary>
        public static GenericReturn SessionStop(string sessionId)
        {
            if (!_started)
            {
                return GenericReturn.TB_NOT_STARTED;
            }
            return string.IsNullOrWhiteSpace(sessionId) ? GenericReturn.TB_INVALID_ARGUMENT : GenericReturn.TB_SUCCESS;
        }

        public static GenericReturn EventTrack(string module, string name, string sessionId, bool wait)
        {
            return Hold(name, module + "|" + name);
        }

        public static GenericReturn EventTrackTxt(string module, string name, string text, string sessionId, bool wait)
        {
            return Hold(name, module + "|" + name + "|" + text);
        }

        /// <summary>
        /// Stands for the server's licence check, which refuses every key.
        /// </summary>
        public static TBLicenseInfo KeyChanged(string key)
        {
            return new TBLicenseInfo() { ReturnStatus = GenericReturn.TB_KEY_REFUSED };
        }

        private static GenericReturn Hold(string name, string line)
        {
            if (!_started)
            {
                return GenericReturn.TB_NOT_STARTED;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return GenericReturn.TB_INVALID_ARGUMENT;
            }
            _held.Add(line);
            return _autoSync ? Sync(false) : GenericReturn.TB_SUCCESS;
        }
    }
}
