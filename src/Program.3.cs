using System.IO.MemoryMappedFiles;

namespace RedSeaGen {
    partial class Program {
        private static long RoundUp(long toRound) {
            return ((2048 - (toRound % 2048)) + toRound);
        }
    }
}
