using System;
using System.IO;

namespace TortaTec.PEToolkit {
	/// <summary>
	/// Reads a program image's PE header.
	/// </summary>
	public class ImageUtilities {
		const ushort PE32 = 0x10b;
		const uint COMIMAGE_FLAGS_ILONLY = 0x1;
		const uint COMIMAGE_FLAGS_32BITREQUIRED = 0x2;

		/// <summary>
		/// True if the image must run in a 32-bit process: a PE32 image whose code is native (not IL only)
		/// or that is marked 32-bit required (x86); false for a PE32+ image and for an IL-only any-CPU one.
		/// </summary>
		public static bool Is32Bit(string imagePath) {
			using (BinaryReader reader = new BinaryReader(File.OpenRead(imagePath))) {
				reader.BaseStream.Position = 0x3c;
				reader.BaseStream.Position = reader.ReadInt32();
				if (reader.ReadUInt32() != 0x4550)
					throw new BadImageFormatException("Not a PE image.", imagePath);
				reader.ReadUInt16();
				int sections = reader.ReadUInt16();
				reader.BaseStream.Position += 12;
				int optionalHeaderSize = reader.ReadUInt16();
				reader.ReadUInt16();
				long optionalHeader = reader.BaseStream.Position;
				if (reader.ReadUInt16() != PE32) return false;

				// The CLI header is data directory 14 (at 208 in a PE32 optional header).
				reader.BaseStream.Position = optionalHeader + 208;
				uint cliHeaderRva = reader.ReadUInt32();
				if (cliHeaderRva == 0) return true;

				reader.BaseStream.Position = optionalHeader + optionalHeaderSize;
				for (int i = 0; i < sections; i++) {
					reader.BaseStream.Position += 8;
					uint virtualSize = reader.ReadUInt32();
					uint virtualAddress = reader.ReadUInt32();
					reader.ReadUInt32();
					uint rawData = reader.ReadUInt32();
					reader.BaseStream.Position += 16;
					if (cliHeaderRva < virtualAddress || cliHeaderRva >= virtualAddress + virtualSize) continue;

					// Flags follow cb, the runtime version, metadata directory (4+4+8 bytes).
					reader.BaseStream.Position = rawData + (cliHeaderRva - virtualAddress) + 16;
					uint flags = reader.ReadUInt32();
					return (flags & COMIMAGE_FLAGS_ILONLY) == 0 || (flags & COMIMAGE_FLAGS_32BITREQUIRED) != 0;
				}
				throw new BadImageFormatException("The CLI header lies in no section.", imagePath);
			}
		}
	}
}
