/*
 * Writes through a uniquely named .tmp file beside the target, then replaces or moves it into
 * place, and always deletes the leftover temporary file.
 */
using System;
using System.IO;

namespace PelvaNix {
    public static class AtomicExportFile {
        public static void Write(string path, Action<string> write, bool overwrite) {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                write(temporary);
                if (overwrite && File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
