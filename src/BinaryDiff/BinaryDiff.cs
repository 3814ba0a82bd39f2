using System;
using System.Text;
using System.IO;

namespace BinaryDiff
{
    public static class BinaryDiff
    {
        /// <summary>
        /// The whole base file is read into memory, and the output file is only touched after the
        /// rebuilt data has passed every check.
        /// </summary>
        public static void ApplyPatch(string baseFile, string patchFile, string outputFile)
        {
            using(var patchStream = File.OpenRead(patchFile))
            {
                var newData = ApplyPatchInternal(File.ReadAllBytes(baseFile), patchStream);

                File.Copy(baseFile, outputFile, true);
                File.WriteAllBytes(outputFile, newData);
            }
        }
        
        public static byte[] ApplyPatchInternal(byte[] baseData, Stream patchStream)
        {
            // leaveOpen is true, so disposing the reader leaves patchStream to the caller's using
            // block.
            using(var patchReader = new BinaryReader(patchStream, Encoding.UTF8, true))
            {
                // Read patch header
                var chunkCount = patchReader.ReadInt32();
                var oldFileLength = patchReader.ReadInt32();
                var newFileLength = patchReader.ReadInt32();
                var oldFileHash = patchReader.ReadUInt64();
                var newFileHash = patchReader.ReadUInt64();
                
                // Sanity check
                if(baseData.Length != oldFileLength)
                    throw new InvalidDataException(String.Format("Base file is of the wrong length, expected={0}, actual={1}", oldFileLength, baseData.Length));
                
                // The base must be exactly the version the patch was built from, because copy
                // operations index into it by offset.
                var baseDataHash = MurmurHash3.MurmurHash3_x64_64(baseData, 0, baseData.Length);
                
                if(baseDataHash != oldFileHash)
                    throw new InvalidDataException(String.Format("Base hash does not match the hash in the patch file, expected={0}, actual={1}", oldFileHash, baseDataHash));
                
                // Construct the new file using the patch
                using(var outStream = new MemoryStream())
                {
                    for(var chunkIndex = 0; chunkIndex < chunkCount; ++chunkIndex)
                    {
                        var offsetLenOp = patchReader.ReadInt32();
                        // The low bit selects the operation and the other 31 bits hold the length,
                        // e.g. 8193 decodes to a 4096-byte copy from the base.
                        var operation = (offsetLenOp & 1);
                        var length = (offsetLenOp >> 1);
                        
                        if(operation == 1) // COPY
                        {
                            var offset = patchReader.ReadInt32();
                            
                            outStream.Write(baseData, offset, length);
                        }
                        else // INSERT
                        {
                            // Literal bytes follow the operation word inline; ReadBytes returns
                            // fewer at end of stream, which the length check below then catches.
                            var writeBuffer = patchReader.ReadBytes(length);
                            
                            outStream.Write(writeBuffer, 0, writeBuffer.Length);
                        }
                    }
                    
                    // Sanity check
                    var newData = outStream.ToArray();
                    
                    if(newData.Length != newFileLength)
                        throw new InvalidDataException(String.Format("Generated output file is of the wrong length, expected={0}, actual={1}", newFileLength, newData.Length));
                    
                    var newDataHash = MurmurHash3.MurmurHash3_x64_64(newData, 0, newData.Length);
                
                    if(newDataHash != newFileHash)
                        throw new InvalidDataException(String.Format("Output hash does not match the hash in the patch file, expected={0}, actual={1}", newFileHash, newDataHash));
                    
                    return newData;
                }
            }
        }
        
        private enum State
        {
            None,
            Match,
            Copy
        }
        
        /// <summary>
        /// chunkSize must be positive. With precise set, every byte offset of the old file is
        /// indexed instead of every chunkSize-th offset, so a match can start anywhere in it.
        /// </summary>
        public static void CreateDiff(string oldFile, string newFile, string outputFile, int chunkSize, bool precise)
        {
            // Load files
            var oldData = File.ReadAllBytes(oldFile);
            var newData = File.ReadAllBytes(newFile);
            
            using(var outputStream = File.Open(outputFile, FileMode.Create, FileAccess.Write))
            {
                // Call internal method
                CreateDiffInternal(oldData, newData, outputStream, chunkSize, precise);
            }
        }
        
        public static void CreateDiffInternal(byte[] oldData, byte[] newData, Stream outputStream, int chunkSize, bool precise)
        {
            // Create binary writer
            using(var outputWriter = new BinaryWriter(outputStream, Encoding.UTF8, true))
            {
                // Constants
                const int P = 2147483647; // Mersenne prime 2^31-1
                
                // Exit if either file is over 2GB
                if(oldData.Length >= P || newData.Length >= P)
                    throw new InvalidOperationException("Cannot diff files larger than 2GB");
                
                // Create hash table
                var maxHashEntries = precise ? oldData.Length : ((oldData.Length + chunkSize - 1) / chunkSize);
                var chunkStep = precise ? 1 : chunkSize;
                var tableSize = 128;
                
                // Double the power-of-two table until entries fill under two thirds of it; 1000
                // entries gives 2048, since 1024 * 2 / 3 = 682.
                while(tableSize * 2 / 3 <= maxHashEntries)
                    tableSize *= 2;
                
                // Entries hold the hash shifted left with the low bit set, so 0 always means an
                // empty slot; the shift drops the top hash bit.
                var hashTable = new uint[tableSize]; // One bit reserved for flag
                var hashIndex = new int[tableSize];
                
                int operationCount;
                
                // Populate hash table
                {
                    var firstIndex = 0;
                    
                    while(firstIndex < oldData.Length)
                    {
                        var bytes = Math.Min(oldData.Length - firstIndex, chunkSize);
                        var hashVal = (uint)MurmurHash3.MurmurHash3_x64_64(oldData, firstIndex, bytes) << 1;
                        
                        // A power-of-two size lets the mask stand in for a modulo.
                        var hashEntry = ((int)hashVal) & (tableSize - 1);
                        
                        while(true) // Linear probing
                        {
                            if(hashTable[hashEntry] == 0)
                            {
                                hashTable[hashEntry] = hashVal | 1;
                                hashIndex[hashEntry] = firstIndex;
                                break;
                            }
                            else if((hashTable[hashEntry] & ~1 ) == hashVal) // Scan for duplicate block
                            {
                                var scanIndex = hashIndex[hashEntry];
                                var scanBytes = Math.Min(oldData.Length - scanIndex, chunkSize);
                                
                                // An identical chunk already in the table is not added again, so
                                // the earliest offset is kept.
                                if(bytes == scanBytes && CompareChunk(oldData, scanIndex, oldData, firstIndex, scanBytes))
                                    break;
                            }
                            
                            hashEntry = (hashEntry + 1) & (tableSize - 1);
                        }
                        
                        firstIndex += chunkStep;
                    }
                }
                
                // Write header to output, the operation count is filled in afterwards
                operationCount = 0;
                
                // The header is written at the current position but patched back at position 0, so
                // outputStream must be seekable and start empty. Layout: int32 operation count,
                // int32 old length, int32 new length, uint64 old hash, uint64 new hash.
                outputWriter.Write(operationCount);
                outputWriter.Write(oldData.Length);
                outputWriter.Write(newData.Length);
                outputWriter.Write(MurmurHash3.MurmurHash3_x64_64(oldData, 0, oldData.Length));
                outputWriter.Write(MurmurHash3.MurmurHash3_x64_64(newData, 0, newData.Length));
                
                // Generate operations
                {
                    var state = State.None;
                    var stateOffset = 0;
                    var stateLength = 0;
                    
                    // Flushes the pending run as one operation; State.None writes nothing.
                    Action writeState = () =>
                    {
                        if(state == State.Match)
                        {
                            operationCount++;
                            WriteMatch(outputWriter, stateOffset, stateLength);
                        }
                        else if(state == State.Copy)
                        {
                            operationCount++;
                            WriteCopy(outputWriter, newData, stateOffset, stateLength);
                        }
                    };
                    
                    // Scan for matching blocks
                    var scan = 0;
                    
                    while(scan < newData.Length)
                    {
                        // The final chunk may be shorter than chunkSize.
                        var bytes = Math.Min(newData.Length - scan, chunkSize);
                        var hashVal = (uint)MurmurHash3.MurmurHash3_x64_64(newData, scan, bytes) << 1;
                        
                        var match = false;
                        var matchOffset = 0;
                        var hashEntry = ((int)hashVal) & (tableSize - 1);
                        
                        while(true)
                        {
                            if(hashTable[hashEntry] == 0)
                                break;
                            else if((hashTable[hashEntry] & ~1) == hashVal)
                            {
                                var scanIndex = hashIndex[hashEntry];
                                var scanBytes = Math.Min(oldData.Length - scanIndex, chunkSize);
                                
                                // Only chunks of equal length can match, so a short trailing chunk
                                // matches only the old file's trailing chunk.
                                if(bytes == scanBytes && CompareChunk(oldData, scanIndex, newData, scan, scanBytes))
                                {
                                    match = true;
                                    matchOffset = scanIndex;
                                    break;
                                }
                            }
                            
                            hashEntry = (hashEntry + 1) & (tableSize - 1);
                        }

                        if(match == true)
                        {
                            // Grow the run while matches continue in old data, e.g. offsets 0 and
                            // 4096 with chunkSize 4096 join into one 8192-byte reference.
                            if(state == State.Match && stateOffset + stateLength == matchOffset)
                                stateLength += bytes;
                            else
                            {
                                writeState();
                                
                                state = State.Match;
                                stateOffset = matchOffset;
                                stateLength = bytes;
                            }
                        }
                        else
                        {
                            // Consecutive unmatched chunks are always adjacent in new data, so
                            // they join into one literal run.
                            if(state == State.Copy && stateOffset + stateLength == scan)
                                stateLength += bytes;
                            else
                            {
                                writeState();
                                
                                state = State.Copy;
                                stateOffset = scan;
                                stateLength = bytes;
                            }
                        }
                        
                        scan += chunkSize;
                    }
                    
                    // Flush the last run; empty new data produces zero operations.
                    writeState();
                    
                    // Store the final operation count in the header
                    var endPosition = outputWriter.BaseStream.Position;
                    
                    // Overwrite the placeholder count, then restore the position so later writes
                    // land after the patch body.
                    outputWriter.BaseStream.Position = 0;
                    outputWriter.Write(operationCount);
                    outputWriter.BaseStream.Position = endPosition;
                }
            }
        }
        
        private static bool CompareChunk(byte[] data1, int offset1, byte[] data2, int offset2, int length)
        {
            for(var i = 0; i < length; ++i)
            {
                if(data1[offset1 + i] != data2[offset2 + i])
                    return false;
            }
            
            return true;
        }

        private static void WriteMatch(BinaryWriter writer, int offset, int length)
        {
            // Low bit 1 marks a reference into old data; length must stay below 2^30 to survive
            // the shift.
            writer.Write(length << 1 | 1);
            writer.Write(offset);
        }

        private static void WriteCopy(BinaryWriter writer, byte[] data, int offset, int length)
        {
            // Low bit 0 marks literal bytes that follow this word.
            writer.Write(length << 1 | 0);
            writer.Write(data, offset, length);
        }
    }
}
