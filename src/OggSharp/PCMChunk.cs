namespace OggSharp
{
    /// <summary>
    /// One block of decoded PCM audio.
    /// </summary>
    public struct PCMChunk
    {
        public byte[] Bytes;
        /// <summary>
        /// Only the first Length bytes are valid; the rest of the buffer may hold stale data.
        /// </summary>
        public int Length; // the length of Bytes that contains actual data
        public int Channels;
        public int Rate;
    }
}
