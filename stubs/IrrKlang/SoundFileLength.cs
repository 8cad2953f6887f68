// Part of the irrKlang stand-in: finds how long a sound file plays, so that its sound can end.
using System;
using System.IO;
using System.Text;

namespace IrrKlang
{
	/// <summary>
	/// Reads the play length from the headers of WAV and Ogg Vorbis files. A file of another kind
	/// that exists has length 0 and ends at once.
	/// </summary>
	internal static class SoundFileLength
	{
		/// <summary>
		/// Returns false when the file is missing or cannot be opened.
		/// </summary>
		public static bool TryRead(string fileName, out double lengthMs)
		{
			lengthMs = 0;
			if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
				return false;

			try
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					byte[] head = ReadAt(fs, 0, 4);
					string magic = Encoding.ASCII.GetString(head);
					if (magic == "RIFF")
						lengthMs = WavLength(fs);
					else if (magic == "OggS")
						lengthMs = OggVorbisLength(fs);
				}
			}
			catch (IOException)
			{
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Length = size of the "data" chunk / byte rate of the "fmt " chunk.
		/// </summary>
		private static double WavLength(FileStream fs)
		{
			long pos = 12; // past "RIFF", the RIFF size and "WAVE"
			uint byteRate = 0;
			uint dataSize = 0;
			while (pos + 8 <= fs.Length)
			{
				byte[] chunk = ReadAt(fs, pos, 8);
				string id = Encoding.ASCII.GetString(chunk, 0, 4);
				uint size = BitConverter.ToUInt32(chunk, 4);
				if (id == "fmt ")
					byteRate = BitConverter.ToUInt32(ReadAt(fs, pos + 16, 4), 0);
				else if (id == "data")
					dataSize = size;
				// chunks are padded to an even size
				pos += 8 + size + (size & 1);
			}
			if (byteRate == 0)
				return 0;
			return dataSize * 1000.0 / byteRate;
		}

		/// <summary>
		/// Length = granule position of the last page (samples per channel) / sample rate from
		/// the Vorbis identification header.
		/// </summary>
		private static double OggVorbisLength(FileStream fs)
		{
			byte[] start = ReadAt(fs, 0, (int)Math.Min(fs.Length, 4096));
			int id = IndexOf(start, Encoding.ASCII.GetBytes("\x01vorbis"), 0, false);
			if (id < 0 || id + 16 > start.Length)
				return 0;
			uint sampleRate = BitConverter.ToUInt32(start, id + 12);
			if (sampleRate == 0)
				return 0;

			int tailLength = (int)Math.Min(fs.Length, 65536);
			byte[] tail = ReadAt(fs, fs.Length - tailLength, tailLength);
			int page = IndexOf(tail, Encoding.ASCII.GetBytes("OggS"), tail.Length - 1, true);
			if (page < 0 || page + 14 > tail.Length)
				return 0;
			long granule = BitConverter.ToInt64(tail, page + 6);
			if (granule <= 0)
				return 0;
			return granule * 1000.0 / sampleRate;
		}

		private static byte[] ReadAt(FileStream fs, long offset, int count)
		{
			byte[] buffer = new byte[count];
			fs.Seek(offset, SeekOrigin.Begin);
			int read = 0;
			while (read < count)
			{
				int n = fs.Read(buffer, read, count - read);
				if (n == 0)
					break;
				read += n;
			}
			if (read < count)
				Array.Resize(ref buffer, read);
			return buffer;
		}

		/// <summary>
		/// Finds pattern in data starting at from, searching forwards or backwards.
		/// </summary>
		private static int IndexOf(byte[] data, byte[] pattern, int from, bool backwards)
		{
			int step = backwards ? -1 : 1;
			for (int i = from; i >= 0 && i < data.Length; i += step)
			{
				if (i + pattern.Length > data.Length)
					continue;
				int j = 0;
				while (j < pattern.Length && data[i + j] == pattern[j])
					j++;
				if (j == pattern.Length)
					return i;
			}
			return -1;
		}
	}
}
