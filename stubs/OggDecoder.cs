// Stand-in for the OggSharp library's decoder: OggDecoder.Decode hands on to the NVorbis package
// and gives the whole stream back as one PCMChunk of 16-bit little-endian interleaved samples.
using System.IO;
using NVorbis;

namespace OggSharp
{
	public class OggDecoder
	{
		/// <summary>
		/// Bytes holds exactly Length bytes, since SoundLoader reads Bytes.Length.
		/// </summary>
		public static PCMChunk Decode( Stream stream ) {
			using ( VorbisReader reader = new VorbisReader( stream, false ) ) {
				MemoryStream ms = new MemoryStream();
				float[] buf = new float[4096 * reader.Channels];
				int c;
				while ( ( c = reader.ReadSamples( buf, 0, buf.Length ) ) > 0 ) {
					for ( int i = 0 ; i < c ; i++ ) {
						// NVorbis clips samples to [-1, 1].
						short n = (short)( buf[i] * 32767f );
						ms.WriteByte( (byte)n );
						ms.WriteByte( (byte)( n >> 8 ) );
					}
				}

				PCMChunk pcm;
				pcm.Bytes = ms.ToArray();
				pcm.Length = pcm.Bytes.Length;
				pcm.Channels = reader.Channels;
				pcm.Rate = reader.SampleRate;
				return pcm;
			}
		}
	}
}
