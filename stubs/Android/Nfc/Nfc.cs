// Stand-in for Xamarin.Android (Android.Nfc.NfcAdapter, Tag, NdefMessage, NdefRecord): the device's NFC reader (present and enabled) with foreground dispatch of discovered tags.
using System;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Nfc
{
    /// <summary>
    /// Simulates one NFC reader: an activity registers foreground dispatch, then DiscoverTag
    /// chooses the NDEF, tech or tag action from its filters and tech lists and sends its pending
    /// intent with the tag, id and messages.
    /// </summary>
    public sealed class NfcAdapter
    {
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED";
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ExtraTag = "android.nfc.extra.TAG";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";
        public const string ExtraId = "android.nfc.extra.ID";

        private static readonly NfcAdapter Adapter = new NfcAdapter();
        private readonly object _gate = new object();
        private Dispatch _dispatch;

        private NfcAdapter()
        {
        }

        /// <summary>
        /// Always true here; on Android it follows the user's NFC setting.
        /// </summary>
        public bool IsEnabled => true;

        /// <summary>Device-facing: true while an activity has foreground dispatch enabled.</summary>
        public bool IsForegroundDispatchEnabled
        {
            get
            {
                lock (_gate)
                {
                    return _dispatch != null;
                }
            }
        }

        public static NfcAdapter GetDefaultAdapter(Context context)
        {
            // The context is ignored; Android returns null where the device has no NFC.
            return Adapter;
        }

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists)
        {
            if (activity == null || intent == null)
            {
                throw new ArgumentNullException(activity == null ? nameof(activity) : nameof(intent));
            }

            if (!activity.IsResumed)
            {
                throw new InvalidOperationException("Foreground dispatch can only be enabled when your activity is resumed");
            }

            lock (_gate)
            {
                _dispatch = new Dispatch { Activity = activity, Intent = intent, Filters = filters, TechLists = techLists };
            }
        }

        public void DisableForegroundDispatch(Activity activity)
        {
            lock (_gate)
            {
                if (_dispatch != null && _dispatch.Activity == activity)
                {
                    _dispatch = null;
                }
            }
        }

        /// <summary>
        /// Device-facing: a tag was held to the reader. With foreground dispatch enabled, the activity's pending intent is sent
        /// with the tag and its NDEF messages; returns false when no activity takes it.
        /// </summary>
        public bool DiscoverTag(Tag tag, params NdefMessage[] messages)
        {
            Dispatch dispatch;
            lock (_gate)
            {
                dispatch = _dispatch;
            }

            if (dispatch == null)
            {
                return false;
            }

            var filters = dispatch.Filters ?? Array.Empty<IntentFilter>();
            string action = null;
            if (messages != null && messages.Length > 0 && filters.Any(f => f.HasAction(ActionNdefDiscovered)))
            {
                action = ActionNdefDiscovered;
            }
            else if (filters.Any(f => f.HasAction(ActionTechDiscovered))
                     && (dispatch.TechLists ?? Array.Empty<string[]>()).Any(list => list.All(t => tag.GetTechList().Contains(t))))
            {
                action = ActionTechDiscovered;
            }
            else if (dispatch.Filters == null || filters.Any(f => f.HasAction(ActionTagDiscovered)))
            {
                action = ActionTagDiscovered;
            }

            if (action == null)
            {
                return false;
            }

            var fillIn = new Intent(action);
            fillIn.PutExtra(ExtraTag, tag);
            fillIn.PutExtra(ExtraId, tag.GetId());
            if (messages != null && messages.Length > 0)
            {
                fillIn.PutExtra(ExtraNdefMessages, messages.Cast<IParcelable>().ToArray());
            }

            dispatch.Intent.Send(dispatch.Activity, 0, fillIn);
            return true;
        }

        private sealed class Dispatch
        {
            public Activity Activity;
            public PendingIntent Intent;
            public IntentFilter[] Filters;
            public string[][] TechLists;
        }
    }

    public sealed class Tag : IParcelable
    {
        private readonly byte[] _id;
        private readonly string[] _techList;

        /// <summary>Device-facing: a tag with its id and the technologies it exposes (Java class names).</summary>
        public Tag(byte[] id, params string[] techList)
        {
            _id = id ?? Array.Empty<byte>();
            _techList = techList ?? Array.Empty<string>();
        }

        public byte[] GetId()
        {
            return (byte[])_id.Clone();
        }

        public string[] GetTechList()
        {
            return (string[])_techList.Clone();
        }
    }

    public sealed class NdefMessage : IParcelable
    {
        private readonly NdefRecord[] _records;

        public NdefMessage(NdefRecord[] records)
        {
            if (records == null || records.Length == 0)
            {
                throw new ArgumentException("must have at least one record");
            }

            _records = (NdefRecord[])records.Clone();
        }

        public NdefRecord[] GetRecords()
        {
            return (NdefRecord[])_records.Clone();
        }
    }

    public sealed class NdefRecord : IParcelable
    {
        public const short TnfEmpty = 0;
        public const short TnfWellKnown = 1;
        public const short TnfMimeMedia = 2;
        public const short TnfAbsoluteUri = 3;
        public const short TnfExternalType = 4;
        public const short TnfUnknown = 5;

        public static readonly byte[] RtdText = { 0x54 };

        private readonly byte[] _type;
        private readonly byte[] _id;
        private readonly byte[] _payload;

        public NdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
        {
            // TNF and field lengths are unchecked here; Android rejects invalid combinations with
            // IllegalArgumentException.
            Tnf = tnf;
            _type = type ?? Array.Empty<byte>();
            _id = id ?? Array.Empty<byte>();
            _payload = payload ?? Array.Empty<byte>();
        }

        public short Tnf { get; }

        /// <summary>A well-known text record: status byte (language code length), the language code, then the UTF-8 text.</summary>
        public static NdefRecord CreateTextRecord(string languageCode, string text)
        {
            // A null or empty code gives en here, where Android uses the default locale's language
            // for null; a null text gives an empty body, not Android's NullPointerException; a
            // code of 64 bytes or more is masked, not rejected.
            var language = Encoding.ASCII.GetBytes(string.IsNullOrEmpty(languageCode) ? "en" : languageCode);
            var body = Encoding.UTF8.GetBytes(text ?? string.Empty);
            var payload = new byte[1 + language.Length + body.Length];
            payload[0] = (byte)(language.Length & 0x3f);
            Buffer.BlockCopy(language, 0, payload, 1, language.Length);
            Buffer.BlockCopy(body, 0, payload, 1 + language.Length, body.Length);
            return new NdefRecord(TnfWellKnown, RtdText, null, payload);
        }

        public byte[] GetPayload()
        {
            return (byte[])_payload.Clone();
        }

        public byte[] GetId()
        {
            return (byte[])_id.Clone();
        }
    }
}
