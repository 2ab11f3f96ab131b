using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QSort
{
    /// <summary>
    /// Sends a mail through Windows Simple MAPI, which hands it to the user's mail program. The
    /// mail program shows the message first, so the user can add to it before sending.
    /// </summary>
    public class MAPI
    {
        #region defines
        private const int MAPI_LOGON_UI = 0x00000001;
        private const int MAPI_DIALOG = 0x00000008;
        private const int MAPI_TO = 1;
        #endregion

        #region internals
        private List<string> attachments = new List<string>();
        private List<string> recipients = new List<string>();
        #endregion

        public void AddAttachment(string path)
        {
            attachments.Add(path);
        }

        public void AddRecipientTo(string address)
        {
            recipients.Add(address);
        }

        /// <summary>
        /// Opens the mail program's window with the recipients, attachments, subject and body.
        /// </summary>
        /// <returns>MAPI's result code, 0 on success</returns>
        public int SendMailPopup(string subject, string body)
        {
            MapiMessage message = new MapiMessage();
            message.subject = subject;
            message.noteText = body;

            int recipSize = Marshal.SizeOf(typeof(MapiRecipDesc));
            int fileSize = Marshal.SizeOf(typeof(MapiFileDesc));
            message.recipCount = recipients.Count;
            message.recips = Marshal.AllocHGlobal(recipSize * Math.Max(1, recipients.Count));
            message.fileCount = attachments.Count;
            message.files = Marshal.AllocHGlobal(fileSize * Math.Max(1, attachments.Count));
            try
            {
                for (int i = 0; i < recipients.Count; i++)
                {
                    MapiRecipDesc recipient = new MapiRecipDesc();
                    recipient.recipClass = MAPI_TO;
                    recipient.name = recipients[i];
                    recipient.address = "SMTP:" + recipients[i];
                    Marshal.StructureToPtr(recipient, message.recips + i * recipSize, false);
                }

                for (int i = 0; i < attachments.Count; i++)
                {
                    MapiFileDesc file = new MapiFileDesc();
                    // -1 lets the mail program place the attachment.
                    file.position = -1;
                    file.path = attachments[i];
                    file.name = System.IO.Path.GetFileName(attachments[i]);
                    Marshal.StructureToPtr(file, message.files + i * fileSize, false);
                }

                return MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            }
            finally
            {
                for (int i = 0; i < recipients.Count; i++)
                {
                    Marshal.DestroyStructure(message.recips + i * recipSize, typeof(MapiRecipDesc));
                }
                for (int i = 0; i < attachments.Count; i++)
                {
                    Marshal.DestroyStructure(message.files + i * fileSize, typeof(MapiFileDesc));
                }
                Marshal.FreeHGlobal(message.recips);
                Marshal.FreeHGlobal(message.files);
            }
        }

        #region Simple MAPI

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message, int flags, int reserved);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int entryIdSize;
            public IntPtr entryId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiFileDesc
        {
            public int reserved;
            public int flags;
            public int position;
            public string path;
            public string name;
            public IntPtr fileType;
        }

        #endregion
    }
}
