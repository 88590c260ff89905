namespace audAssetBuilderCommon
{
    public static class PlatformSpecific
    {
        // Reverses the value's bytes for the big-endian platforms, so that BitConverter on this
        // little-endian machine writes it in the platform's byte order.
        public static uint FixEndian(uint value, string platform)
        {
            if (platform == "XENON" || platform == "PS3")
            {
                return (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24);
            }
            return value;
        }
    }
}
