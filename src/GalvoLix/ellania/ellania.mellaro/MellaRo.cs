/*
 * Builds and applies block-level file patches. On the build side, CreateFilesTreeHash walks a
 * directory, SHA-512-hashes each file into one main.dqpthd list and calls CreateHashMapFS, which
 * through GetHashMapFS splits each file into fixed-size blocks. It stores the block SHA-1 hashes
 * in a .dqphdb index and the separately gzipped block bytes in a .dqpgzc file. On the client side,
 * GetVersionData and GetTreeHashData fetch manifests over HTTP, and FileContentMatch checks a
 * local file. PatchFileFS rebuilds a file from matching local blocks plus missing blocks fetched
 * by range requests. Every binary file starts with pVersion.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using Mono.Unix;
using Mono.Unix.Native;

namespace ellania.mellaro
{
	/// <summary>
	/// The directory, verbosity and timeout settings are per instance, but blockSize is static, so
	/// it is shared by every instance.
	/// </summary>
	public class MellaRo
	{
		/// <summary>
		/// Milliseconds; it becomes each request's ReadWriteTimeout, which limits reading the body
		/// but not the wait for the response itself.
		/// </summary>
		private const int DEFAULT_NETWORK_TIMEOUT = 60000;
		/// <summary>
		/// Caps how many consecutive missing blocks PatchFileFS asks for in one range request.
		/// </summary>
		private const ushort MAX_COMPRESSED_BLOCKS = 1000;
		private const uint DEFAULT_BLOCK_SIZE = 65536u;
		/// <summary>
		/// Written first in every .dqphdb and main.dqpthd file; the readers reject any file whose
		/// first uint32 differs.
		/// </summary>
		public const uint pVersion = 1009;
		/// <summary>
		/// Static, so constructing any instance overwrites it for all of them. CreateFilesTreeHash
		/// uses this value, while PatchFileFS takes the block size from the downloaded index.
		/// </summary>
		public static UInt32 blockSize = DEFAULT_BLOCK_SIZE; //64 Kb

		/// <summary>
		/// For each build file X, the patch directory gets X.dqphdb (block index) and X.dqpgzc
		/// (compressed blocks); main.dqpthd lists all files.
		/// </summary>
		private const string hdbExt = ".dqphdb";
		private const string mainTreeHashData = "main.dqpthd";
		private const string gzcExt = ".dqpgzc";

		public string patchDataDirectory { get; set; }
		public string buildDataDirectory { get; set; }
		public bool verboseOutput { get; set; }

		public int networkTimeout { get; set; }
		// Constructor with specific block size
		public MellaRo(UInt32 bSize = DEFAULT_BLOCK_SIZE)
		{
			// Assigning the static field here means the most recently constructed instance decides
			// the block size for every instance.
			blockSize = bSize;
			this.patchDataDirectory = null;
			this.buildDataDirectory = null;
			this.verboseOutput = false;
			this.networkTimeout = DEFAULT_NETWORK_TIMEOUT;
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public Hashtable GetVersionData( string vDataPath ) {
			// The preset keys act both as defaults and as a whitelist: a reply line only changes a
			// key already present, so unknown keys are ignored.
			Hashtable vdHash = new Hashtable();
			vdHash.Add("version", "default remote version");
			vdHash.Add("url", "");
			vdHash.Add("game", "game executable");
			String vData = "";
			DateTime curTime = DateTime.Now;
			
			if( verboseOutput )
				Console.Error.WriteLine( "\n" + "Trying to get version info " + "from |" + vDataPath + "|" );

			// go working with HttpReques
			HttpWebRequest httpreq = ( HttpWebRequest )WebRequest.Create( vDataPath + "?dt=" + curTime.Ticks.ToString()  );
			// The dt query appended above carries the current tick count, so every request URL
			// differs and a cache cannot hand back an earlier reply.
			httpreq.Method = "GET";
			httpreq.KeepAlive = true;
			httpreq.ReadWriteTimeout = networkTimeout;

			try {
				HttpWebResponse httpresp = ( HttpWebResponse )httpreq.GetResponse();
				if ( httpresp.StatusCode == HttpStatusCode.NotFound ) {
					throw new RemoteDataDownloadingException( "404: Not found.\nAddidtional information:\n" + httpresp.StatusDescription );
				}

				Stream resStream = httpresp.GetResponseStream();
				Encoding encode = Encoding.GetEncoding( "utf-8" );
				StreamReader reader =  new StreamReader( resStream, encode );

				int bufferSize = 1024;
				char[] buffer = new char[ bufferSize ];
				int totalD = 0;
				
				// Only this single Read is parsed, so the version data is whatever arrived in it,
				// at most 1024 characters; the response is closed right after.
				totalD = reader.Read( buffer, 0, bufferSize );
				httpresp.Close();

				if( totalD == 0 ) {
					throw new RemoteDataDownloadingException( "Zero-sized reply, can not get version data."  );
				}
				
				bool foundSomething = false;

				vData = new String( buffer, 0, totalD );
				char[] splitChars = {'\n', '\r' };
				// Splitting on both \n and \r leaves empty entries for CRLF line endings; the
				// length check below skips those, as it does blank lines and '#' comment lines.
				string[] lines = vData.Split( splitChars );
				foreach( string s in lines ) {
					string sTrim = s.Trim();
					if( sTrim.Length < 1 )
						continue;
					
					// see if we have a comment now
					if( sTrim[0] == '#' )
						continue;

					int foundEqual = sTrim.IndexOf( '=' );
					if( foundEqual > -1 ) {
						// Example: the line 'version = 1.2' splits into 'version ' and ' 1.2',
						// which are trimmed to key 'version' and value '1.2'.
						string[] kvs = sTrim.Split( new []{ '=' }  );
						if( kvs[0] != null && kvs[1] != null ) {

							string tKey = kvs[0].Trim();
							string tVal = kvs[1].Trim();
							if( vdHash.ContainsKey( tKey )  ) {

								vdHash[ tKey ] = tVal;
								foundSomething = true;
							}
						}
					}
				}

				// A reply with no recognised key at all is treated as an error page rather than as
				// version data.
				if( foundSomething == false ) {
					if( verboseOutput ) {
						Console.Error.WriteLine( "\n===========================================\n" );
						Console.Error.WriteLine( "\nBuffer data received [" );
						for( int i = 0 ; i < buffer.Length ; i++ ) {
							Console.Write( buffer[ i ] );
						}
	
						Console.Error.Write( "]\n" );
						Console.Error.WriteLine( "\n===========================================\n" );
					}
					throw new RemoteDataDownloadingException( "Strange server reply, can not get version data!" );
				}


				return vdHash;
			} catch(WebException wex) {
				// A WebException becomes a plain Exception. Because it is thrown from inside a
				// catch clause, the sibling clause below does not wrap it; only other failures,
				// including the RemoteDataDownloadingException thrown above, reach that clause.
				throw new Exception( "\nThe following error occured: " + wex.ToString() );
			} catch(Exception e) {
				throw new RemoteDataDownloadingException( "Can not get version data.\nPlease, check your license key and try again.\nIf the problem persist - please, contact support team." , e ) ;
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public HashData GetRemoteHashData( string remotePath ) {
			// Downloads a .dqphdb index and parses it into HashData; the layout read here is
			// exactly the one CreateHashMapFS writes.
			if( verboseOutput )
				Console.Error.WriteLine( "Getting remote HashDataBase file [" + remotePath + "]" );


			HashData hData = new HashData();
			hData.blockSize = 0;
			
			// go working with HttpReques
			HttpWebRequest httpreq = ( HttpWebRequest )WebRequest.Create( remotePath );
			// Gzip or deflate transfer encoding is accepted and undone by AutomaticDecompression,
			// so the stream already holds the raw index bytes.
			httpreq.Headers.Add( HttpRequestHeader.AcceptEncoding, "gzip,deflate"  );
			httpreq.AutomaticDecompression = ( DecompressionMethods.Deflate | DecompressionMethods.GZip );
			httpreq.KeepAlive = true;
			httpreq.Method = "GET";
			httpreq.ReadWriteTimeout = networkTimeout;
			try {
				HttpWebResponse httpresp = ( HttpWebResponse )httpreq.GetResponse();
				Stream responseStream = httpresp.GetResponseStream();
				if ( httpresp.StatusCode == HttpStatusCode.NotFound ) {
					throw new RemoteDataDownloadingException( "404: Not found.\nAddidtional information:\n" + httpresp.StatusDescription );
				}

				// So, we got responseStream here
				int bufferSize = 1024;
				byte[] buffer = new byte[ bufferSize ];
				int totalD = 0;

				// The body is spooled to a temporary file and parsed afterwards, so the HTTP
				// response is closed before parsing starts.
				string tempFName = Path.GetTempFileName();
				if( verboseOutput )
				    Console.Error.WriteLine( "GetRemoteHashData() - Working with: [" + tempFName + "]" );
				
				FileStream fOut = File.OpenWrite( tempFName );
				
				while( ( totalD = responseStream.Read( buffer, 0, bufferSize ) ) != 0 ) {
					fOut.Write( buffer, 0, totalD );
				}

				httpresp.Close();
				
				fOut.Flush();
				fOut.Close();

				// Little-endian layout: uint32 version, uint32 block size, 20-byte SHA-1 and
				// 64-byte SHA-512 of the whole file, uint64 file length and int32 block count.
				// Each block then has a uint64 start offset, a uint64 end offset into the .dqpgzc
				// file and a 20-byte SHA-1 of its uncompressed data.
				using( BinaryReader br = new BinaryReader( File.Open( tempFName, FileMode.Open ) ) ) {
					// Read data first
					UInt32 currentVersion = br.ReadUInt32();
					// This exception is wrapped by the generic catch below into a
					// RemoteDataDownloadingException.
					if( currentVersion != pVersion ) {
						throw new Exception( "Hash data version mismatch!" );
					}

					hData = new HashData();
					hData.blockSize = br.ReadUInt32();
					hData.fileHash_SHA1 = br.ReadBytes( 20 );
					hData.fileHash_SHA_512 = br.ReadBytes( 64 );
					hData.fileLen = br.ReadUInt64();

					// Then read all child entires
					int cEntries	= br.ReadInt32();
					hData.blockHashes = new HashRecordInfo[ cEntries ];
					for( int i = 0 ; i < cEntries ; i ++ ) {
						hData.blockHashes[ i ].startOffset = br.ReadUInt64();
						hData.blockHashes[ i ].endOffset = br.ReadUInt64();
						hData.blockHashes[ i ].SHA1_data = br.ReadBytes( 20 );
					}



				}

				File.Delete( tempFName );
				if( verboseOutput )
					Console.Error.WriteLine( "Got data for the: [" + remotePath + "]" );
                	   
				if( verboseOutput )
					Console.Error.WriteLine( "Total SHA-1 blocks: " + hData.blockHashes.Length.ToString() );
	

				return hData;
			} catch( WebException webEx ) {
				// Timeouts get their own message; both branches keep the WebException as the inner
				// exception.
				if( webEx.Status == WebExceptionStatus.Timeout ) {
				    if( verboseOutput )
					Console.Error.WriteLine( webEx.ToString() );
					throw new RemoteDataDownloadingException( "Timeout for: " + remotePath , webEx );
				} 

				if( verboseOutput )
				    Console.Error.WriteLine( webEx.ToString() );
				throw new RemoteDataDownloadingException( "Other webException for: " + remotePath , webEx );
				
			} catch( Exception e ) {
				if( verboseOutput )
				    Console.Error.WriteLine( e.ToString() );
				throw new RemoteDataDownloadingException(  "Can not get HDB for " + remotePath , e);
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################
		//IPTD - tree hash, individual files
		public TreeHashData GetTreeHashData( string remotePath ) {
			// Unlike the other downloads, this method does not throw. On failure it logs and
			// returns thd as filled so far: a failed request yields version 0 with data
			// unassigned, and a version mismatch yields the read version with no data.
			TreeHashData thd = new TreeHashData();
			thd.version = 0;
			
			// go working with HttpReques
			HttpWebRequest httpreq = ( HttpWebRequest )WebRequest.Create( remotePath );
			httpreq.Headers.Add( HttpRequestHeader.AcceptEncoding, "gzip,deflate"  );
			httpreq.AutomaticDecompression = ( DecompressionMethods.Deflate | DecompressionMethods.GZip );
			httpreq.Method = "GET";
			httpreq.KeepAlive = true;
			httpreq.ReadWriteTimeout = networkTimeout;
			try {
				HttpWebResponse httpresp = ( HttpWebResponse )httpreq.GetResponse();
				Stream responseStream = httpresp.GetResponseStream();
				if ( httpresp.StatusCode == HttpStatusCode.NotFound ) {
					throw new RemoteDataDownloadingException( "404: Not found.\nAddidtional information:\n" + httpresp.StatusDescription );
				}

				// So, we got responseStream here, we're working with tree hash data
				int bufferSize = 1024;
				byte[] buffer = new byte[ bufferSize ];
				int totalD = 0;

				string tempFName = Path.GetTempFileName();
				if( verboseOutput )
				    Console.Error.WriteLine( "Working with: [" + tempFName + "]" );
				
				FileStream fOut = File.OpenWrite( tempFName );

				while( ( totalD = responseStream.Read( buffer, 0, bufferSize ) ) != 0 ) {
					fOut.Write( buffer, 0, totalD );
				}

				httpresp.Close();
				
				fOut.Flush();
				fOut.Close();

				thd = new TreeHashData();

				// Layout as written by CreateFilesTreeHash: uint32 version and int32 count. Each
				// file then has a length-prefixed relative name string, a 64-byte SHA-512, a
				// uint64 length, 8 bytes of creation ticks and a uint64 mode.
				using( BinaryReader br = new BinaryReader( File.Open( tempFName, FileMode.Open ) ) ) {
					// Read data first
					thd.version = br.ReadUInt32();
					if( thd.version != pVersion ) {
						throw new Exception( "Tee Hash data version mismatch!" );
					}

					int cEntries = br.ReadInt32();

					thd.data = new ShortHashData[ cEntries ];
					for( int i = 0 ; i < thd.data.Length ; i++ ) {

						thd.data[ i ].fileName = br.ReadString();
						thd.data[ i ].fileHash_SHA_512 = br.ReadBytes( 64 );
						thd.data[ i ].fileLen = br.ReadUInt64();
						// The ticks were written as UInt64; reading the same eight bytes as Int64
						// gives the same number for any non-negative tick count, which every
						// DateTime has.
						Int64 tTicks = br.ReadInt64();
						thd.data[ i ].fileCreatedDate = new DateTime( tTicks );
						thd.data[ i ].fileMode = br.ReadUInt64();
					}

				}

				File.Delete( tempFName );

				if( verboseOutput )
					Console.Error.WriteLine( "Unserialized HashTreeData.Version: " + thd.version.ToString() );
				if( verboseOutput )
					Console.Error.WriteLine( "Total Tree entries: " + thd.data.Length.ToString() );
	

				return thd;
			} catch( Exception e ) {
				if( verboseOutput )
				    Console.Error.WriteLine( e.ToString() );
				return thd;
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public bool FileContentMatch( string localFile, ShortHashData shd ) {

			// Cheap checks come first: a missing file, or a length different from the entry's
			// fileLen, fails without reading any content. Only equal-length files are hashed.
			try {
				if( !File.Exists( localFile ) ) {
				    return false;	
				}

				FileInfo fIG = new FileInfo(localFile);

				if( fIG.Length != ( Int64 )shd.fileLen ) {
				    return false;
				}
				
				byte []localSHA_512 = ComputeSHA512FS( localFile );
				
				if( verboseOutput ) {
				    Console.WriteLine( "Local File SHA-512 hash is: " + BitConverter.ToString( localSHA_512 ) );
				    Console.WriteLine( "Remote File SHA-512 hash is: " + BitConverter.ToString( shd.fileHash_SHA_512 ) );
				}

				if( HashMatch( shd.fileHash_SHA_512, localSHA_512 )  ) {
					return true;
				}

				return false;
			} catch( Exception e ) {
				if( verboseOutput )
				   Console.Error.WriteLine( e.ToString() );

				// Any IO or hashing error surfaces as a PatchException naming the file, not as a
				// false result.
				throw new PatchException( "Unable to verify content for " + localFile, e );
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public void PatchFileFS( string remoteName, DateTime remoteFileTimeUtc, ulong fileMode, string localName ) {

			// A missing target is first created empty, so the local hash map below always has a
			// file to read; with no local data, every block is downloaded.
			if( !File.Exists( localName ) ) {
				if( verboseOutput )
					Console.Error.WriteLine( "File does not exists. Creating stub file..." );

				Directory.CreateDirectory( Path.GetDirectoryName( localName ) );
				FileStream fs = File.Create( localName );
				fs.Flush();
				fs.Close(); // we don't need this fs for now, will open it again

			}
			
			string fLocalPath = localName;
			// All writing goes to a sibling '<name>.new' file. The original is only read for
			// reusable blocks and is replaced at the end by File.Move.
			localName += ".new";
			if( verboseOutput )
				Console.Error.WriteLine( "FS Patching [" + localName + "]" );
			
			try {
				if( !File.Exists( localName ) ) {
					if( verboseOutput )
						Console.Error.WriteLine( "File |" + localName + "| does not exists. Creating empty one..." );

					Directory.CreateDirectory( Path.GetDirectoryName( localName ) );
					FileStream fs = File.Create( localName );
					fs.Close();
				}



				// The index comes from remoteName plus .dqphdb and the compressed blocks later
				// from remoteName plus .dqpgzc, so remoteName is the URL of the file without
				// either extension.
				HashData remoteHashes = GetRemoteHashData( remoteName + hdbExt );
				if( verboseOutput )  {
					Console.Error.WriteLine( "Getting hash data..." );
					Console.Error.WriteLine( "----------------------------------------" );
					Console.Error.WriteLine( "remoteName = " + remoteName );
					Console.Error.WriteLine( "hd.blockSize = " + remoteHashes.blockSize );
					Console.Error.WriteLine( "hd.blockHashes.Length = " + remoteHashes.blockHashes.Length );
					Console.Error.WriteLine( "hd.fileLen = " + remoteHashes.fileLen );
					Console.Error.WriteLine( "Remote file SHA1: " + BitConverter.ToString( remoteHashes.fileHash_SHA1 ) );
					Console.Error.WriteLine( "Remote file SHA512: " + BitConverter.ToString( remoteHashes.fileHash_SHA_512 ) );
					Console.Error.WriteLine( "----------------------------------------" );
				}


				// A zero-length remote file has no blocks and goes to the else branch, which
				// throws only when a non-empty file arrives without blocks.
				if( remoteHashes.blockSize > 0 && remoteHashes.blockHashes.Length > 0 ) {

					// True means the block has no matching local copy and must be downloaded.
					bool[] markedToDownload = new bool[ remoteHashes.blockHashes.Length ];

					// Known hash is this one! Get local hash maps
					if( verboseOutput )
						Console.Error.WriteLine( "Starting file magic..." );

					FileInfo fI = new FileInfo( localName );
					if( verboseOutput )
						Console.Error.WriteLine( "Local file length [" + fI.Length + "], remote file length [" + remoteHashes.fileLen + "]" );

					// Sizing the .new file to the remote length up front lets blocks be written at
					// their final offsets in any order.
					if( fI.Length != ( Int64 )remoteHashes.fileLen ) {
						if( verboseOutput )
							Console.Error.WriteLine( "Adjusting file length..." );
						// We have to change file length
						ChangeFileLen( localName, remoteHashes.fileLen );
					}

					
					// The original file, not .new, is hashed, using the remote block size, so
					// local block i and remote block i both cover bytes starting at i*blockSize.
					HashData localHashes = GetHashMapFS( fLocalPath, remoteHashes.blockSize, false );
					
					if( verboseOutput )  {
						Console.Error.WriteLine( "----------------------------------------" );
						Console.Error.WriteLine( "localName = " + fLocalPath );
						Console.Error.WriteLine( "localHashes.blockSize = " + localHashes.blockSize );
						Console.Error.WriteLine( "localHashes.blockHashes.Length = " + localHashes.blockHashes.Length );
						Console.Error.WriteLine( "localHashes.fInfo.Length = " + localHashes.fileLen );
						Console.Error.WriteLine( "----------------------------------------" );

						Console.Error.WriteLine( "Comparing hash maps..." );
					}
					
					int totalNeedReload = 0;
					int[] matches = new int[ remoteHashes.blockHashes.Length ];
					int totalMatches = 0;
					// For each remote block, the first local block with an equal SHA-1 is taken
					// wherever it sits, so moved or repeated data is reused. Every remote block is
					// compared with every local one.
					for( int hD = 0 ; hD < remoteHashes.blockHashes.Length ; hD++ ) {
						matches[ hD ] = -1;
						for( int hL = 0 ; hL < localHashes.blockHashes.Length ; hL++ ) {
							if( HashMatch( remoteHashes.blockHashes[ hD ].SHA1_data, localHashes.blockHashes[ hL ].SHA1_data ) == true ) {
								matches[ hD ]	= hL;
								totalMatches++;
								break;
							}
						}

					}

					if( verboseOutput )
						Console.Error.WriteLine(
							"+>Total matches: " + totalMatches.ToString() + " of " + remoteHashes.blockHashes.Length.ToString()  );
					// Example: 10 remote blocks with 7 matches leave 3 blocks to fetch.
					totalNeedReload = remoteHashes.blockHashes.Length - totalMatches;
					if( verboseOutput )
						Console.Error.WriteLine( 
							"Need to get [" + totalNeedReload + "] blocks from [" + remoteHashes.blockHashes.Length + "] total blocks." );

					// Apply changes here, download blocks which differ
					using( FileStream fOut = File.OpenWrite( localName ) ) {
						using( FileStream fLoc = File.OpenRead( fLocalPath ) ) {
							byte []blData =	new byte[ blockSize ];

							for( int mI = 0 ; mI < remoteHashes.blockHashes.Length ; mI++ ) {
								if( matches[ mI ] != -1 ) {
									// get the local block, write it to the destination block
									UInt64 nOff =  ( UInt64 )matches[ mI ] * localHashes.blockSize;
									fLoc.Seek( ( Int64 )nOff, SeekOrigin.Begin );
									int numBytes = ( int )localHashes.blockSize;
									// Only the last local block can be short. Example: 150000
									// bytes with 65536-byte blocks gives 3 blocks; 3*65536 -
									// 150000 = 46608, so numBytes = 65536 - 46608 = 18928.
									if( localHashes.blockHashes.Length - 1 == matches[ mI ] ) {
										numBytes = ( int )( ( Int64 )localHashes.blockSize - ( ( localHashes.blockHashes.Length ) * ( Int64 )localHashes.blockSize - ( Int64 )localHashes.fileLen ) );
									}
									fLoc.Read( blData, 0, numBytes );
									if( verboseOutput )
										Console.Error.WriteLine( "++>Got local block [" 
										                        + matches[ mI ].ToString() + "]->["
										                        + mI.ToString() + "], numBytes =" + numBytes 
										                        + ", gipped offset delta =" + ( ( int )( remoteHashes.blockHashes[ mI ].endOffset - remoteHashes.blockHashes[ mI ].startOffset ) ).ToString()	
										                         );

									nOff = ( UInt64 )mI * remoteHashes.blockSize;
									fOut.Seek ( ( Int64 )nOff, SeekOrigin.Begin );
									fOut.Write( blData, 0, numBytes );
									markedToDownload[ mI ] = false;
								} else {

									// Check if block can be processed
									markedToDownload[ mI ] = true;
								}
							} // for( int mI ...

							fLoc.Close();
						} // using( FileStream fLoc ....


						try {
							// Opening with DeleteOnClose and then closing removes the original
							// file. This must come after the loop above has copied every reusable
							// local block, and it frees the name for File.Move at the end.
							FileStream fTmpDel = new FileStream( fLocalPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, FileOptions.DeleteOnClose );
							fTmpDel.Close();
						} catch( Exception del ) {
							throw new PatchException("Can not delete file" + fLocalPath, del );
						}

						bool hasChanges = false;
						// mI advances inside the inner while loop or in the else branch, not in
						// the for header.
						for( int mI = 0 ; mI < remoteHashes.blockHashes.Length ; ) {
							
							if( markedToDownload[ mI ] == true ) {
								// need to get range
								int firstBlock = mI;
								int lastBlock = mI;
								
								// Gathers a run of consecutive missing blocks to fetch in one
								// request. The cap test sees lastBlock from the previous pass, so
								// a run ends at the first reusable block or after 1001 blocks,
								// which is MAX_COMPRESSED_BLOCKS plus one.
								while( mI < remoteHashes.blockHashes.Length && ( markedToDownload[ mI ] == true && ( lastBlock - firstBlock ) < MAX_COMPRESSED_BLOCKS ) ) {
									lastBlock = mI;
									mI++;
									hasChanges = true;
								}
								
								// Get block range from remoteName
								if( verboseOutput )
									Console.Error.WriteLine( "Need to get from [" + firstBlock + "] to [" + lastBlock + "]" );
								
								// GetHashMapFS writes compressed blocks back to back, so
								// consecutive blocks form one contiguous span of the .dqpgzc file.
								// HTTP ranges are inclusive, hence endOffset - 1.
								UInt64 firstAddr = remoteHashes.blockHashes[ firstBlock ].startOffset;
								UInt64 lastAddr = remoteHashes.blockHashes[ lastBlock ].endOffset - 1;

								byte[] blockGetGZData = GetRemoteBlocks( remoteName + gzcExt, firstAddr, lastAddr );
								
								// pOff walks through the downloaded span using each block's
								// endOffset - startOffset. Example: compressed sizes of 300 and
								// 500 bytes give slices [0,300) and [300,800).
								UInt64 pOff = 0;
								for( int i = firstBlock ; i <= lastBlock ; i++ ) {
									if( verboseOutput ) {
										Console.Error.WriteLine( "(for) Decompressing block [" + i + "]" );
										Console.Error.WriteLine( "Start [" + remoteHashes.blockHashes[ i ].startOffset + "] end [" + remoteHashes.blockHashes[ i ].endOffset + "]" );
									}
									
									UInt64 sizeToGet = remoteHashes.blockHashes[ i ].endOffset - remoteHashes.blockHashes[ i ].startOffset;
									
									byte [] gzipData = new byte[ sizeToGet ];
									Array.Copy( blockGetGZData, ( Int32 )pOff, gzipData, 0, ( Int32 )sizeToGet );
									pOff += sizeToGet;
									
									byte[] bDecompressed = Decompress( gzipData );
									if( verboseOutput )
										Console.Error.WriteLine( "Got block [" + i + "], compressed size [" + sizeToGet + "], decompressed size [" + bDecompressed.Length + "]" );
									
									// Compute SHA1 for block
									if( HashMatch( ComputeBlockSHA1( bDecompressed ), remoteHashes.blockHashes[ i ].SHA1_data ) == false ) {
										throw new PatchException( "Block [" + i + "] SHA1 mismatch in " + remoteName );
									}
									
									// Write it to file, with right offset
									UInt64 offsetToWrite = ( UInt64 )i * remoteHashes.blockSize;
									fOut.Seek( ( Int64 )offsetToWrite, SeekOrigin.Begin );
									fOut.Write( bDecompressed, 0, bDecompressed.Length );
									
								}
								
							} else {
								mI++;
								hasChanges = true;
							}

							if( hasChanges ) {
								hasChanges = false;
							}
						} // for( int mI = 0 ......

						fOut.Flush();
						fOut.Close();
					} // using( FileStream fOut
					// Moves the finished file onto the original's name, which was freed by the
					// delete above.
					File.Move( localName, fLocalPath );
					
					
				} else {
					if( remoteHashes.fileLen > 0 ) {
						if( verboseOutput )
							Console.Error.WriteLine( "Can not get HashData blocks. Can not patch file." );
						throw new PatchException( "Can not get HashData blocks." + remoteName );
					}
					
				}
				
				
			} catch( Exception e ) {
				if( verboseOutput )
					Console.Error.WriteLine( e.ToString() );

				// Every failure, including those from GetRemoteHashData, GetRemoteBlocks and the
				// SHA-1 check, is wrapped again with the URI.
				throw new PatchException( "Unable to process URI " + remoteName, e );
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public byte[] GetRemoteBlocks( string remoteName, UInt64 startByteRange, UInt64 endByteRange ) {
			
			// Returns the raw bytes of an inclusive byte range of remoteName; PatchFileFS uses it
			// to fetch runs of compressed blocks.
			if( verboseOutput )
				Console.Error.WriteLine( "Getting partial content for [" + remoteName + "]" );

			if( verboseOutput )
				Console.Error.WriteLine( "Range is [" + startByteRange + "-" + endByteRange + "]" );

			int bufferSize	= 1024;
			byte[] finalBuffer;
			byte[] buffer	= new byte[ bufferSize ];
			
			// go working with HttpReques
			HttpWebRequest httpreq = ( HttpWebRequest )WebRequest.Create( remoteName );
			httpreq.KeepAlive = true;
			// AddRange takes inclusive bounds, so start..end requests end - start + 1 bytes. Both
			// bounds must fit in an int because of the casts.
			httpreq.AddRange( ( int )startByteRange, ( int )endByteRange );
			httpreq.Method = "GET";
			httpreq.ReadWriteTimeout = networkTimeout;
			try {
				HttpWebResponse httpresp = ( HttpWebResponse )httpreq.GetResponse();
				if( verboseOutput )
					Console.Error.WriteLine( "Got partial content length: " + httpresp.ContentLength );
				
				// The result buffer is sized from the reported Content-Length, and the read loop
				// below copies each chunk directly after the previous one.
				finalBuffer = new byte[ httpresp.ContentLength ];
				Stream resStream = httpresp.GetResponseStream();
				
				// Both 200 OK and 206 Partial Content are accepted; any other status is an error.
				if( httpresp.StatusCode != HttpStatusCode.OK && httpresp.StatusCode != HttpStatusCode.PartialContent ) {
					throw new RemoteDataDownloadingException( "While getting remote blocks:\n" + httpresp.StatusDescription );
				}
				
				// So, we got responseStream here
				int totalInStream = 0;
				int totalInFinalBuffer = 0;
				
				while( ( totalInStream = resStream.Read( buffer, 0, bufferSize ) ) > 0 ) {
					Array.Copy( buffer, 0, finalBuffer, totalInFinalBuffer, totalInStream );
					totalInFinalBuffer += totalInStream;
				}
				
				if( verboseOutput )
					Console.Error.WriteLine( "Total got: [" + totalInFinalBuffer + "] bytes" );
				
				
				httpresp.Close();
				
			} catch( Exception e ) {
				if( verboseOutput )
					Console.Error.WriteLine( e.ToString() );

				throw new PatchException( "Unable to fetch URI " + remoteName, e );
			}
			
			return finalBuffer;
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public void ChangeFileLen( string fName, UInt64 len ) {
			try {
				// SetLength truncates or extends the file. In PatchFileFS, each byte of the new
				// length is then covered by a copied or a downloaded block.
				FileStream fs = new FileStream( fName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None );
				fs.SetLength( ( Int64 )len );
				fs.Close(); fs = null;
			} catch( Exception e ) {
				throw new PatchException( "Unable to set file " + fName + " length to " + len + " bytes.", e );
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public void CreateFilesTreeHash( string buildPath = null, string patchPath = null ) {

			// Arguments, when given, replace the directory properties. GetHashMapFS and
			// CreateHashMapFS also read these properties to build output paths, so both must end
			// up non-empty.
			if( buildPath != null ) {
				this.buildDataDirectory = buildPath;
			}

			if( patchPath != null ) {
				this.patchDataDirectory = patchPath;
			}

			if( this.buildDataDirectory == null || "" == this.buildDataDirectory ) {
				throw new Exception( "Fatal: Build data directory can not be empty. Aborting." );
			}

			if( this.patchDataDirectory == null || "" == this.patchDataDirectory ) {
				throw new Exception( "Fatal: Patch data directory can not be empty. Aborting." );
			}

			try {
				string sPattern = "*";
				DirectoryInfo di = new DirectoryInfo( this.buildDataDirectory );

				// Every file under the build directory, searched recursively, gets one entry, in
				// the order GetFiles returns them.
				FileInfo []files = di.GetFiles( sPattern, SearchOption.AllDirectories );

				TreeHashData thd = new TreeHashData();


				thd.version = pVersion;
				thd.data = new ShortHashData[ files.Length ];
				
				// Uri needs an absolute path here, and the base should end with a separator,
				// because MakeRelativeUri treats the last segment of a base without one as a file
				// name. Example: base .../build/ and file .../build/a/b.bin give a/b.bin.
				Uri dirURI = new Uri( this.buildDataDirectory );
				int curFileNum = 0;
				foreach( FileInfo f in files ) {
					if( verboseOutput )
						Console.Error.WriteLine( "{0,-25} {1,25}", f.FullName, f.Length );

					Uri curFileURI = new Uri( f.FullName );


					Uri relativeURI = dirURI.MakeRelativeUri( curFileURI );
					if( verboseOutput )
						Console.Error.WriteLine( "Relative Uri: [" + relativeURI.ToString() + "]" );
					
					// The stored name stays URI-escaped, so a space becomes %20, unlike
					// GetRelativeName, which unescapes by default.
					thd.data[ curFileNum ].fileName = relativeURI.ToString();
					thd.data[ curFileNum ].fileHash_SHA_512 = ComputeSHA512FS( f.FullName );
					thd.data[ curFileNum ].fileLen = ( UInt64 )f.Length;
					thd.data[ curFileNum ].fileCreatedDate = f.CreationTimeUtc;

					// On non-Unix platforms the mode is 0. On Unix it is lstat's st_mode, which
					// does not follow symbolic links and holds both file-type and permission bits.
					if( IsUnix == false ) {
						thd.data[ curFileNum ].fileMode = 0;
					} else {
						Mono.Unix.Native.Stat statData = new Mono.Unix.Native.Stat();
						Mono.Unix.Native.Syscall.lstat( f.FullName, out statData );
						thd.data[ curFileNum ].fileMode = ( ulong )statData.st_mode;
						if( verboseOutput)
							Console.Error.WriteLine( "Added file permission to thd: " + ( ulong )statData.st_mode );

					}

					
					// Writes this file's .dqphdb index and .dqpgzc block data, using the static
					// blockSize.
					CreateHashMapFS( f.FullName, blockSize, true );
					curFileNum++;

				} // foreach ( FileInfo f ...
				
				// This layout is read back by GetTreeHashData; BinaryWriter prefixes each string
				// with its length.
				using( BinaryWriter bw = new BinaryWriter( File.Open( this.patchDataDirectory + "/" + mainTreeHashData, FileMode.OpenOrCreate ) ) ) {
                    bw.Write( pVersion );
					bw.Write( thd.data.Length );
					for( int i = 0 ; i < thd.data.Length ; i ++ ) {
						bw.Write( thd.data[ i ].fileName );
						bw.Write( thd.data[ i ].fileHash_SHA_512 );
						bw.Write( thd.data[ i ].fileLen );
						bw.Write( ( UInt64 )thd.data[ i ].fileCreatedDate.Ticks );
						bw.Write( thd.data[ i ].fileMode );
					}
				}
			} catch( Exception e ) {
				throw new PatchException( "Exception while creating patch data!", e );
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public byte[] ComputeSHA512FS( string fName ) {
			// A missing or empty file returns 64 zero bytes instead of a hash, so the caller gets
			// a fixed-size result without an exception.
			byte[] hashData = new byte[ 64 ];
			
			if( File.Exists( fName ) == false ) {
			    return hashData;
			}

            if( ( new FileInfo( fName ) ).Length == 0 ) { 
				return hashData;
			}

			try {
				using( FileStream fs = File.OpenRead( fName ) ) {
					SHA512 passWithSHA512 = new SHA512Managed();
					hashData = passWithSHA512.ComputeHash( fs );
					if( verboseOutput )
						Console.Error.WriteLine( "SHA512 function: File [" + fName + "] SHA-512 hash is: " + BitConverter.ToString( hashData ) );
					fs.Close();
				}

				return hashData;
			} catch( Exception e ) {
				if( verboseOutput ) 
				    Console.Error.WriteLine("The process failed: {0}", e.ToString());

				throw new PatchException( "Unable to compute SHA-512 for file " + fName, e );
			}
		}

		//######################################################################
		//######################################################################
		//######################################################################
		// bSize - block size, createCompressedData - compress blocks and create HDB files
		public HashData GetHashMapFS( string fName, UInt32 bSize = DEFAULT_BLOCK_SIZE, bool createCompressedData = false ) {
			// Hashes the whole file with SHA-1 and SHA-512 and each block with SHA-1. With
			// createCompressedData, it also gzips each block into the .dqpgzc file and records
			// where each block's compressed bytes start and end. Without it, the offsets stay
			// zero, which is how PatchFileFS maps the local file.
			SHA1 shaM = new SHA1CryptoServiceProvider();
			byte[] hashData;
			FileStream wrFS = null;
			UInt64 curOffset = 0; string gzcFilePath;

			HashData hD = new HashData ();
			byte[] blockData = new byte[ bSize ];
			hD.blockSize = bSize;

			// Get the whole length of file
			if( verboseOutput )
				Console.Error.WriteLine( "\nGetting file info for |" + fName + "|" );

			FileInfo fIG = new FileInfo(fName);
			hD.fileLen = ( UInt64 )fIG.Length;
			if( verboseOutput )
				Console.Error.WriteLine( "\nFile len is |" + fIG.Length + "|" );
			if( hD.fileLen > 0 ) {
				if( createCompressedData  ) {
					// If we have block, save them to gzc file
					gzcFilePath = patchDataDirectory + GetRelativeName( fName + gzcExt, buildDataDirectory );
					if( verboseOutput )
						Console.Error.WriteLine( "\nCompressed data file should be: |" + gzcFilePath + "|" );

					//Split File by Folders and Create Directories to Save File (e.x. fileSaveDir/put/images/image.png)
					string splitFolderName = (new FileInfo(gzcFilePath)).DirectoryName;
					if (!Directory.Exists(splitFolderName)) {
						if( verboseOutput )
							Console.Error.WriteLine( "\nDirectory |" + splitFolderName + "| does not exists, creating..." );
						Directory.CreateDirectory(splitFolderName);
					}

					// FileMode.Create truncates an existing .dqpgzc, so a rebuild starts from an
					// empty data file.
					wrFS = new FileStream( gzcFilePath, FileMode.Create);
				}

				using( FileStream rfs = File.OpenRead(fName) ) {

					// Compute SHA-1 hash for the file
					hashData = shaM.ComputeHash(rfs);
					hD.fileHash_SHA1 = hashData;
					if( verboseOutput )
						Console.Error.WriteLine( "File SHA1 hash is: " + BitConverter.ToString(hashData) );

					// reset file position to the beginning
					rfs.Seek( 0, SeekOrigin.Begin );

					// compute SHA-512 for the file
					SHA512 shaM512 = new SHA512Managed();
					hashData = shaM512.ComputeHash( rfs );
					hD.fileHash_SHA_512 = hashData;
					if( verboseOutput )
						Console.Error.WriteLine( "File SHA-512 hash is: " + BitConverter.ToString(hashData) );

					// Caclulate number of blocks for the file
					Int64 totalBlocks = fIG.Length / ( Int64 )bSize;
					if( totalBlocks * ( Int64 ) bSize < fIG.Length ) {
						totalBlocks++;
					}

					if( verboseOutput )
						Console.Error.WriteLine( "Total blocks to be hashed: " + totalBlocks );

					hD.blockHashes = new HashRecordInfo[ totalBlocks ];


					// Rewound again because the SHA-512 pass has read to the end of the file.
					rfs.Seek( 0, SeekOrigin.Begin );
					for( Int64 i = 0 ; i < totalBlocks ; i ++ ) {

						// if we have bigger file than block belongs, read to the end of file
						int dataLen = ( int )bSize;
						// Only the last block can be shorter; in the example above, its dataLen is
						// 150000 - 2*65536 = 18928.
						if( ( ( Int64 )bSize * ( i + 1 ) ) > fIG.Length ) {
							dataLen = ( int )( fIG.Length - ( Int64 )bSize * i );
						}

                        rfs.Seek( ( i * bSize ), SeekOrigin.Begin );
						rfs.Read( blockData, 0, dataLen );

						// Only dataLen bytes are hashed and compressed, because the rest of
						// blockData still holds bytes from the previous block.
						hashData = shaM.ComputeHash( blockData, 0, dataLen );
						hD.blockHashes[ i ].SHA1_data = hashData;

						if( createCompressedData ) {
							// SHA-1 is OK, now compress the data in block
							byte[] gzDataB = Compress( blockData, 0, ( UInt64 )dataLen  );
							wrFS.Write( gzDataB, 0, gzDataB.Length );
							hD.blockHashes[ i ].startOffset = curOffset ;
							hD.blockHashes[ i ].endOffset =  curOffset + ( ulong )gzDataB.Length;
							curOffset += ( UInt64 )gzDataB.Length;
							if( verboseOutput )
								Console.Error.WriteLine( "(FS)Compression Block [" + i + "], size: " + dataLen  + ",Compressed size is: "  + gzDataB.Length );
						}
						
						if( verboseOutput )
						    Console.Error.WriteLine( "(FS)Block [" + i + "], len: " + dataLen  + ", SHA1 hash is: " + BitConverter.ToString(hashData) );
					}

					if( createCompressedData ) {
						wrFS.Flush();
						wrFS.Close();
					}
				}
			} else {
				// file has zero size
				hD.blockHashes = new HashRecordInfo[ 0 ];
				hD.fileHash_SHA1 = new byte[ 32 ];
				hD.fileHash_SHA_512 = new byte[ 64 ];
			} // if( hD.fileLen  > 0 ...

			return hD;
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public byte[] ComputeBlockSHA1( byte[] dataBlock ) {
			// SHA-1 over the whole array; PatchFileFS compares it with the index entry of each
			// downloaded block.
			byte[] hashData;
			SHA1 shaM = new SHA1CryptoServiceProvider();

			hashData = shaM.ComputeHash( dataBlock, 0, dataBlock.Length );
			if( verboseOutput )
				Console.Error.WriteLine( "Data block SHA1, len: " + dataBlock.Length  + ", SHA1 hash is: " + BitConverter.ToString(hashData) );
			return hashData;
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public void CreateHashMapFS( string fName, UInt32 bSize = DEFAULT_BLOCK_SIZE, bool createCompressedData = false ) {
			// Stores the HashData from GetHashMapFS as <relative name>.dqphdb under
			// patchDataDirectory, in the layout GetRemoteHashData reads.
			HashData hD = GetHashMapFS( fName, bSize, createCompressedData );

			string hdbFilePath = patchDataDirectory + GetRelativeName( fName + hdbExt, buildDataDirectory );
			if( verboseOutput )
				Console.Error.WriteLine( "\nHDB File: |" + hdbFilePath + "|" );

			//Split File by Folders and Create Directories to Save File (e.x. fileSaveDir/put/images/image.png)
			string splitFolderName = (new FileInfo(hdbFilePath)).DirectoryName;
			if (!Directory.Exists(splitFolderName)) {
				Directory.CreateDirectory(splitFolderName);
			}

			using( BinaryWriter bw = new BinaryWriter( File.Open( hdbFilePath, FileMode.OpenOrCreate ) ) ) {
				bw.Write( pVersion );
				bw.Write( hD.blockSize );
				bw.Write( hD.fileHash_SHA1 );
				bw.Write( hD.fileHash_SHA_512 );
				bw.Write( hD.fileLen );
				bw.Write( hD.blockHashes.Length );
				for( int i = 0 ; i < hD.blockHashes.Length ; i++ ) {
					bw.Write( hD.blockHashes[ i ].startOffset );
					bw.Write( hD.blockHashes[ i ].endOffset );
					bw.Write( hD.blockHashes[ i ].SHA1_data );
				}
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public static bool HashMatch( byte[] a1, byte[] a2 ) {
			// Byte-wise comparison: arrays of different length never match, and two empty arrays
			// do. A null argument throws NullReferenceException at the Length access.
			if( a1.Length != a2.Length ) {
				return false;
			}

			for( int i = 0 ; i < a1.Length ; i ++ ) {
				if( a1[ i ] != a2[ i ] ) {
					return false;
				}
			}

			return true;
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public void SetFileAttributes( string fname, DateTime fCTimeUtc, ulong fMode ) {
			// Sets the creation, access and write times all to one UTC value, then passes fMode to
			// chmod as FilePermissions through Mono.Unix.
			File.SetCreationTimeUtc( fname, fCTimeUtc );
			File.SetLastAccessTimeUtc( fname, fCTimeUtc );
			File.SetLastWriteTimeUtc( fname, fCTimeUtc );
			Mono.Unix.Native.Syscall.chmod( fname, ( FilePermissions )fMode );
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public byte[] Compress( byte[] blockRawData, UInt64 dataOffset, UInt64 dataSize ) {
			
			// Compresses blockRawData from dataOffset up to dataSize, since the length passed is
			// dataSize - dataOffset; GetHashMapFS passes offset 0 and dataLen. The GZipStream is
			// disposed before ToArray so that its final data and trailer are flushed into ms.
			byte[] compResult = null;


			using( MemoryStream ms = new MemoryStream() ) {

				using( GZipStream zipS = new GZipStream( ms, CompressionMode.Compress ) ) {
					zipS.Write( blockRawData, ( int )dataOffset, ( int )( dataSize - dataOffset ) );
				}
				compResult = ms.ToArray();
			}
			
			return compResult;
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public byte[] Decompress( byte[] blockGZData ) {
			// The inverse of Compress for one block: the whole gzip stream is copied into memory,
			// so the result has the block's original length.
			byte[] decompressData = null;


			using( MemoryStream msOut = new MemoryStream() ) {
				using( MemoryStream msIn  = new MemoryStream( blockGZData ) ) {
					using ( GZipStream compressionStream = new GZipStream(msIn, CompressionMode.Decompress) ) {
						compressionStream.CopyTo(msOut);
					}
				}
				decompressData = msOut.ToArray();
			}
			return decompressData;
		}
		//######################################################################
		//######################################################################
		//######################################################################
		public string GetRelativeName( string fullName, string basePrefix, bool unescape = true ) {
			// Computes the relative path of fullName under basePrefix with Uri.MakeRelativeUri, so
			// both must be absolute. By default, escapes such as %20 are turned back into
			// characters so the result can be appended to a directory path.
			Uri curFileURI = new Uri( basePrefix );
			Uri relativeURI = curFileURI.MakeRelativeUri( new Uri( fullName ) );

			if( unescape ) {
				return Uri.UnescapeDataString( relativeURI.ToString() );
			} else {
				return relativeURI.ToString();
			}
		}
		//######################################################################
		//######################################################################
		//######################################################################

		public static bool IsUnix
		{
			get
			{
				// Compares the raw PlatformID value; 4 and 6 are PlatformID.Unix and
				// PlatformID.MacOSX, so Windows platforms give false.
				int p = (int)Environment.OSVersion.Platform;
				return (p == 4) || (p == 6) || (p == 128);
			}
		}
	}
}
