using System;

namespace RentaRel.FTPS.Utilities
{
    internal enum SizeUnit
    {
        Bytes,
        Kilobytes,
        Megabytes,
        Gigabytes,
    }

    /// <summary>
    /// A byte count for messages, in the largest unit that keeps it at 1 or more: 1536 bytes is
    /// 1.50 KB.
    /// </summary>
    internal sealed class SizeItem
    {
        private static readonly string[] UnitNames = { "bytes", "KB", "MB", "GB" };

        public long RawSize { get; private set; }

        public double Size { get; private set; }

        public SizeUnit Unit { get; private set; }

        public string UnitAsString
        {
            get { return UnitNames[(int)Unit]; }
        }

        public SizeItem(long RawSize)
        {
            this.RawSize = RawSize;
            Size = RawSize;
            while (Size >= 1024 && Unit < SizeUnit.Gigabytes)
            {
                Size /= 1024;
                Unit++;
            }
        }

        public override string ToString()
        {
            if (Unit == SizeUnit.Bytes)
                return RawSize + " bytes";
            return String.Format("{0:0.00} {1}", Size, UnitAsString);
        }
    }

    /// <summary>
    /// A transfer speed in bytes per second, scaled as SizeItem scales a size.
    /// </summary>
    internal sealed class SpeedItem
    {
        public double Speed { get; private set; }

        public string UnitAsString { get; private set; }

        public SpeedItem(double BytesPerSecond)
        {
            SizeItem scaled = new SizeItem((long)BytesPerSecond);
            Speed = scaled.Size;
            UnitAsString = scaled.UnitAsString;
        }
    }
}
