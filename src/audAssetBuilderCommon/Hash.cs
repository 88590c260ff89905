namespace audAssetBuilderCommon
{
    public static class Hash
    {
        // The Jenkins one-at-a-time 32-bit hash over the string's characters as given.
        public static uint Generate(string value)
        {
            uint hash = 0;
            foreach (char c in value)
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }
    }
}
