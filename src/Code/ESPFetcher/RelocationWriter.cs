using System;

namespace PatchFormats
{
    /// <summary>
    /// Re-applies ARM relocations after the symbol they refer to has moved: the relocated field (in the section contents of a
    /// file linked with --emit-relocs) is changed by the distance the symbol moved. Each patch is logged to the line sink.
    /// </summary>
    public class RelocationWriter : IDisposable
    {
        public enum ARMRelocationType
        {
            R_ARM_NONE = 0,
            R_ARM_PC24 = 1,
            R_ARM_ABS32 = 2,
            R_ARM_REL32 = 3,
            R_ARM_THM_CALL = 10,
            R_ARM_CALL = 28,
            R_ARM_JUMP24 = 29,
            R_ARM_THM_JUMP24 = 30,
            R_ARM_TARGET1 = 38,
            R_ARM_V4BX = 40,
            R_ARM_TARGET2 = 41,
            R_ARM_PREL31 = 42,
            R_ARM_MOVW_ABS_NC = 43,
            R_ARM_MOVT_ABS = 44,
            R_ARM_THM_MOVW_ABS_NC = 47,
            R_ARM_THM_MOVT_ABS = 48,
            R_ARM_ABS32_NOI = 55,
        }

        readonly ILineSink sink;
        int patchCount;

        public RelocationWriter(ILineSink sink)
        {
            this.sink = sink;
        }

        /// <summary>
        /// Patches one relocated field.
        /// </summary>
        /// <param name="relocationAddress">The address of the relocated field</param>
        /// <param name="category">The relocation type (ARMRelocationType)</param>
        /// <param name="oldSymbolValue">The symbol's value the field was computed with</param>
        /// <param name="newSymbolValue">The symbol's new value</param>
        /// <param name="data">The contents of the section holding the field</param>
        /// <param name="offset">The offset of the field in data</param>
        public void PatchRelocation(ulong relocationAddress, int category, ulong oldSymbolValue, ulong newSymbolValue, byte[] data, int offset)
        {
            ARMRelocationType type = (ARMRelocationType)category;
            // Wraps modulo 2^32, so a symbol moved down adds as a negative. With old 0x1000 and
            // new 0xFF0, delta is 0xFFFFFFF0 and the field drops by 0x10.
            uint delta = (uint)(newSymbolValue - oldSymbolValue);
            // BitConverter uses the host byte order for both reading and writing the field.
            uint oldField = BitConverter.ToUInt32(data, offset), newField;
            switch (type)
            {
                case ARMRelocationType.R_ARM_ABS32:
                case ARMRelocationType.R_ARM_ABS32_NOI:
                case ARMRelocationType.R_ARM_REL32:
                case ARMRelocationType.R_ARM_TARGET1:
                    newField = oldField + delta;
                    break;
                case ARMRelocationType.R_ARM_PREL31:
                    // Bit 31 is kept. Only the low 31 bits get the delta, and a carry into bit 31
                    // is dropped.
                    newField = (oldField & 0x80000000) | ((oldField + delta) & 0x7fffffff);
                    break;
                case ARMRelocationType.R_ARM_CALL:
                case ARMRelocationType.R_ARM_JUMP24:
                case ARMRelocationType.R_ARM_PC24:
                    {
                        // Shifting left 8 and then arithmetically right 6 sign-extends imm24 and
                        // scales words to bytes. For example, imm24 0xFFFFFE gives -8.
                        int displacement = ((int)(oldField << 8) >> 6) + (int)delta;
                        CheckRange(type, relocationAddress, displacement, 26);
                        // The top byte (condition and opcode) is kept. The displacement goes back
                        // to words, and its low 2 bits are dropped.
                        newField = (oldField & 0xff000000) | (((uint)displacement >> 2) & 0x00ffffff);
                        break;
                    }
                case ARMRelocationType.R_ARM_THM_CALL:
                case ARMRelocationType.R_ARM_THM_JUMP24:
                    {
                        // The Thumb instruction is two halfwords. The first sits in the low 16
                        // bits because the field is read little-endian.
                        uint first = oldField & 0xffff, second = oldField >> 16;
                        uint s = (first >> 10) & 1;
                        // I1 = NOT(J1 XOR S) and I2 = NOT(J2 XOR S), with J1 at bit 13 and J2 at
                        // bit 11 of the second halfword.
                        uint i1 = ~((second >> 13) ^ s) & 1, i2 = ~((second >> 11) ^ s) & 1;
                        uint encoded = (s << 24) | (i1 << 23) | (i2 << 22) | ((first & 0x3ff) << 12) | ((second & 0x7ff) << 1);
                        // Shifting left 7 and then right 7 sign-extends the 25-bit byte offset.
                        int displacement = ((int)(encoded << 7) >> 7) + (int)delta;
                        CheckRange(type, relocationAddress, displacement, 25);
                        uint value = (uint)displacement;
                        s = (value >> 24) & 1;
                        uint j1 = ~(((value >> 23) & 1) ^ s) & 1, j2 = ~(((value >> 22) & 1) ^ s) & 1;
                        // The masks 0xf800 and 0xd000 keep the opcode bits of each halfword. Only
                        // the offset bits are replaced.
                        first = (first & 0xf800) | (s << 10) | ((value >> 12) & 0x3ff);
                        second = (second & 0xd000) | (j1 << 13) | (j2 << 11) | ((value >> 1) & 0x7ff);
                        newField = first | (second << 16);
                        break;
                    }
                default:
                    // All other types are refused, including R_ARM_NONE, the MOVW/MOVT pairs,
                    // R_ARM_V4BX and R_ARM_TARGET2.
                    throw new NotSupportedException($"Cannot patch the {type} relocation at 0x{relocationAddress:x8}");
            }

            BitConverter.GetBytes(newField).CopyTo(data, offset);
            patchCount++;
            sink?.WriteLine($"0x{relocationAddress:x8}: {type} 0x{oldField:x8} => 0x{newField:x8}");
        }

        static void CheckRange(ARMRelocationType type, ulong relocationAddress, int displacement, int bits)
        {
            // bits is the signed width. For example, 26 allows -33554432 to 33554431.
            if (displacement < -(1 << (bits - 1)) || displacement >= (1 << (bits - 1)))
                throw new Exception($"The {type} relocation at 0x{relocationAddress:x8} cannot reach its moved target");
        }

        public void Dispose()
        {
            sink?.WriteLine($"{patchCount} relocation(s) patched");
        }
    }
}
