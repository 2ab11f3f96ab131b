/*
 * Holds four mutable unsigned 32-bit words, A through D, as one value.
 */
namespace xBrainLab.Security.Cryptography
{
    internal struct ABCDStruct
    {
        public uint A;
        public uint B;
        public uint C;
        public uint D;
    }
}
