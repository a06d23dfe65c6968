/*
 * Compares the start of a code block with a fixed table of byte forms and returns the Windows
 * release text of the first form that is a prefix of it. Bodies gives callers copies of every
 * form's bytes in table order.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Engine
{
    /// <summary>
    /// Cataloged reads of the Windows per-thread identity members.
    /// </summary>
    public static class WindowsThreadId
    {
        /// <summary>
        /// 13 equals the length of the longer form (9 + 4 bytes), so a 13-byte read can match
        /// either form; the shorter form is 10 bytes.
        /// </summary>
        public const int ReadLength = 13;

        /// <summary>
        /// A null block or a block that matches no form gives null. A block shorter than a form
        /// never matches that form.
        /// </summary>
        public static string FormOf(byte[] code)
        {
            if (code == null)
                return null;

            foreach (var form in Forms)
                if (form.Starts(code))
                    return form.Windows;
            return null;
        }

        public static IReadOnlyList<byte[]> Bodies
        {
            get { return Forms.Select((IdentityForm form) => form.Body).ToArray(); }
        }

        private static readonly IdentityForm[] Forms =
        {
            new IdentityForm("Windows 10, and Windows 11 to 23H2",
                0x65, 0x48, 0x8B, 0x04, 0x25, 0x30, 0x00, 0x00, 0x00,
                0x8B, 0x40, 0x48, 0xC3),
            new IdentityForm("Windows 11 24H2 and later",
                0x65, 0x48, 0x8B, 0x04, 0x25, 0x48, 0x00, 0x00, 0x00,
                0xC3),
        };

        private sealed class IdentityForm
        {
            private readonly byte[] _body;

            internal IdentityForm(string windows, params byte[] body)
            {
                Windows = windows;
                _body = body;
            }

            internal string Windows { get; }

            /// <summary>
            /// A copy is returned so callers cannot change the table used by Starts.
            /// </summary>
            internal byte[] Body { get { return (byte[])_body.Clone(); } }

            internal bool Starts(byte[] code)
            {
                if (code.Length < _body.Length)
                    return false;

                for (var index = 0; index < _body.Length; index++)
                    if (code[index] != _body[index])
                        return false;
                return true;
            }
        }
    }
}
