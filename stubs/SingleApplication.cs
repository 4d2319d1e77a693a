// Stand-in for the SingleInstance library, which can't be had here: Run() is true for the first
// running copy of the program and false while another copy runs. The first copy holds a lock on a
// file in the temp folder for the life of its process; under Mono a named Mutex is not seen by
// another process, a FileStream.Lock is.
using System.IO;
using System.Reflection;

namespace SingleInstance {
    public static class SingleApplication {
        static FileStream lockFile;

        public static bool Run() {
            string path = Path.Combine(Path.GetTempPath(), Assembly.GetEntryAssembly().GetName().Name + ".lock");
            FileStream file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try {
                file.Lock(0, 1);
            } catch (IOException) {
                file.Close();
                return false;
            }
            lockFile = file;
            return true;
        }
    }
}
