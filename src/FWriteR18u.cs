// Placeholder: the module's ROM-writer program, which a firmware download uploads after the
// firmware lines, can't be had. Both arrays are blank (0xFF bytes) stand-ins of that program.
using System;

namespace ModuleComm
{
    /// <summary>
    /// ROM-writer program for the 20000 boot area (byFWriteR18u) and the 30000 boot area
    /// (byFWriteR18u30000). Blank placeholders; see the note at the top of this file.
    /// </summary>
    public class FWriteR18u
    {
        private const int PLACEHOLDER_SIZE = 4096;

        public byte[] byFWriteR18u;
        public byte[] byFWriteR18u30000;

        public FWriteR18u()
        {
            byFWriteR18u = new byte[PLACEHOLDER_SIZE];
            byFWriteR18u30000 = new byte[PLACEHOLDER_SIZE];
            for (int i = 0; i < PLACEHOLDER_SIZE; i++)
            {
                byFWriteR18u[i] = 0xFF;
                byFWriteR18u30000[i] = 0xFF;
            }
        }
    }
}
