using System;

namespace ellania.mellaro
{
	/// <summary>
	/// One file's entry in a tree listing: it keeps only the whole-file SHA-512 and no per-block
	/// hashes.
	/// </summary>
	public struct ShortHashData
	{
		public string fileName;
		public byte[] fileHash_SHA_512;
		public UInt64 fileLen;
		public DateTime fileCreatedDate;
		public UInt64 fileMode;
	}
	public struct TreeHashData
	{
		public UInt32 version; // Версия структуры
		public ShortHashData[] data;
	}
	/// <summary>
	/// One hashed block of a file, located by its start and end byte offsets.
	/// </summary>
	public struct HashRecordInfo
	{
		public Byte[] SHA1_data;
		public UInt64 startOffset;
		public UInt64 endOffset;	
	}
	public struct HashData {
		public UInt32 blockSize; // Размер блока
		public Byte[] fileHash_SHA1; // Два контрольных значения.
		public Byte[] fileHash_SHA_512;
		public UInt64 fileLen; // Длина файла
		public HashRecordInfo[] blockHashes; // Массив SHA1-контрольных значений для блоков.
	}
}
