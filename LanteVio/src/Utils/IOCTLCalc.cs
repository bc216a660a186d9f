/*
 * Computes ioctl command numbers as the _IOC macros do: nr fills bits 0-7, type bits 8-15, size
 * bits 16-29 and direction bits 30-31. Each shift is derived from the widths below it, so changing
 * one width moves every field above it.
 */
namespace LanteVio.Utils
{
    /// <summary>
    /// Helper class to calculate the IOCTL parameters for drivers.
    /// </summary> 
    public class IOCTLCalc
    {
        public IOCTLCalc()
        {
        }

        public int _IOC_NRBITS
        {
            get { return 8; }
        }
        public int _IOC_TYPEBITS
        {
            get { return 8; }
        }
        public int _IOC_SIZEBITS
        {
            get { return 14; }
        }
        public int _IOC_DIRBITS
        {
            get { return 2; }
        }

        /// <summary>
        /// Each mask is 2^bits - 1: 0xFF, 0xFF, 0x3FFF and 0x3.
        /// </summary>
        public int _IOC_NRMASK
        {
            get { return (1 << _IOC_NRBITS) - 1;}
        }
        public int _IOC_TYPEMASK
        {
            get { return (1 << _IOC_TYPEBITS) - 1; }
        }
        public int _IOC_SIZEMASK
        {
            get { return (1 << _IOC_SIZEBITS) - 1; }
        }
        public int _IOC_DIRMASK
        {
            get { return (1 << _IOC_DIRBITS) - 1; }
        }

        public int _IOC_NRSHIFT
        {
            get { return 0; }
        }
        public int _IOC_TYPESHIFT
        {
            get { return _IOC_NRSHIFT + _IOC_NRBITS; }
        }
        public int _IOC_SIZESHIFT
        {
            get { return _IOC_TYPESHIFT + _IOC_TYPEBITS; }
        }
        /// <summary>
        /// Works out to 16 + 14 = 30.
        /// </summary>
        public int _IOC_DIRSHIFT
        {
            get { return _IOC_SIZESHIFT + _IOC_SIZEBITS; }
        }

        public int _IOC_NONE
        {
            get { return 0x00; }
        }
        public int _IOC_WRITE
        {
            get { return 0x01; }
        }
        public int _IOC_READ
        {
            get { return 0x02; }
        }

        /// <summary>
        /// encode ioctl command.
        /// Corresponds to the macro _IOC
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="type"></param>
        /// <param name="nr"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public int _IOC(int dir, int type, int nr, int size)
        {
            // Arguments are ORed in unmasked, so each must fit its field; direction 2 (_IOC_READ)
            // shifted by 30 sets the sign bit and gives a negative int.
            return (dir << _IOC_DIRSHIFT) | (type << _IOC_TYPESHIFT) | (nr << _IOC_NRSHIFT) | (size << _IOC_SIZESHIFT);
        }
        /// <summary>
        /// Example: _IOW(0x12, 3, 4) = 0x40000000 | 0x40000 | 0x1200 | 3 = 0x40041203.
        /// </summary>
        public int _IOW(int type, int nr, int size)
        {
            return _IOC(_IOC_WRITE, type, nr, size);
        }
    }
}
