using System;
using System.IO;

/// <summary>
/// A RIFF/WAVE file read into float samples: 8-, 16-, 24- or 32-bit integer PCM,
/// channels interleaved, each sample in -1..1.
/// </summary>
public class Wav
{
	const int FORMAT_PCM = 1;
	/// <summary>
	/// WAVE_FORMAT_EXTENSIBLE: the real format is the first two bytes of the sub-format GUID at
	/// offset 24 of the fmt chunk.
	/// </summary>
	const int FORMAT_EXTENSIBLE = 0xFFFE;

	/// <summary>
	/// Samples per channel, e.g. 2000 stereo samples in data give 1000.
	/// </summary>
	public int sampleCount { get; private set; }
	public int channels { get; private set; }
	public int frequency { get; private set; }
	public float[] data { get; private set; }

	/// <summary>
	/// Null when the file is missing, is not RIFF/WAVE, lacks a fmt or data chunk, or has a format
	/// other than those above. Unknown chunks are skipped.
	/// </summary>
	public static Wav Load(string strPath)
	{
		if (!File.Exists(strPath))
		{
			return null;
		}
		byte[] aB = File.ReadAllBytes(strPath);
		if (aB.Length < 12 || StrId(aB, 0) != "RIFF" || StrId(aB, 8) != "WAVE")
		{
			return null;
		}

		int format = 0, cChannel = 0, freq = 0, cBit = 0;
		int iData = -1, cbData = 0;
		int iChunk = 12;
		while (iChunk + 8 <= aB.Length)
		{
			string strId = StrId(aB, iChunk);
			long cbChunk = BitConverter.ToUInt32(aB, iChunk + 4);
			int iBody = iChunk + 8;
			// A chunk that runs past the end of the file is cut at the end.
			int cbBody = (int)Math.Min(cbChunk, aB.Length - iBody);
			if (strId == "fmt " && cbBody >= 16)
			{
				format = BitConverter.ToUInt16(aB, iBody);
				cChannel = BitConverter.ToUInt16(aB, iBody + 2);
				freq = BitConverter.ToInt32(aB, iBody + 4);
				cBit = BitConverter.ToUInt16(aB, iBody + 14);
				if (format == FORMAT_EXTENSIBLE && cbBody >= 26)
				{
					format = BitConverter.ToUInt16(aB, iBody + 24);
				}
			}
			else if (strId == "data")
			{
				iData = iBody;
				cbData = cbBody;
			}
			// Chunks are padded to an even size.
			iChunk = (int)Math.Min(aB.Length, iBody + cbChunk + (cbChunk & 1));
		}

		bool fFormatOk = format == FORMAT_PCM && (cBit == 8 || cBit == 16 || cBit == 24 || cBit == 32);
		if (!fFormatOk || iData < 0 || cChannel <= 0 || freq <= 0)
		{
			return null;
		}

		int cbSample = cBit / 8;
		int cFrame = cbData / (cbSample * cChannel);
		float[] aG = new float[cFrame * cChannel];
		for (int i = 0, iB = iData; i < aG.Length; i++, iB += cbSample)
		{
			switch (cBit)
			{
			case 8:
				// 8-bit samples are unsigned, silence at 128.
				aG[i] = (aB[iB] - 128) / 128f;
				break;
			case 16:
				aG[i] = BitConverter.ToInt16(aB, iB) / 32768f;
				break;
			case 24:
				aG[i] = (aB[iB] | (aB[iB + 1] << 8) | ((sbyte)aB[iB + 2] << 16)) / 8388608f;
				break;
			default:
				aG[i] = BitConverter.ToInt32(aB, iB) / 2147483648f;
				break;
			}
		}

		Wav wav = new Wav();
		wav.sampleCount = cFrame;
		wav.channels = cChannel;
		wav.frequency = freq;
		wav.data = aG;
		return wav;
	}

	static string StrId(byte[] aB, int i)
	{
		return System.Text.Encoding.ASCII.GetString(aB, i, 4);
	}
}
