/*
 * Holds one clash-test rule as a protobuf-style message made of a few plain fields plus a packed
 * 64-bit option word, testRuleOptions. Most boolean properties read and write that word through
 * HasTestRuleFlag and SetTestRuleFlag. The surface-pair choice lives in four bits of the same
 * word, so the SurfaceType setter clears those bits before it sets one. Serialize writes the six
 * fields under fixed tag bytes. The Deserialize family reads them back until the stream ends,
 * until a caller-given length, or until a leading varint length; each merges into an existing
 * instance and skips unknown fields.
 */
using global::vim;
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using amazon.lib;
using Evvirel.Clashes;

namespace Evvirel.Clashes
{
	/// <summary>
	/// As a value type, this is copied when passed to Serialize or returned from Deserialize, so
	/// the ref overloads are the way to fill an existing value in place.
	/// </summary>
	public struct SClashesTestRule
    {
		public bool IsCollideInFirstObject { get; set; }

		public bool IsCollideAsFirstObject { get; set; }

		/// <summary>
		/// This is a field rather than a property so that it can be passed by ref to
		/// Vector3.DeserializeLengthDelimited while the rule is being read.
		/// </summary>
		public vim.Vector3 Tolerance;

		public int TestType { get; set; }

		/// <summary>
		/// This is a bit set of TestRuleFlags, carried on the wire as field 5 (a varint); the
		/// flag-backed properties below share it.
		/// </summary>
		public long testRuleOptions { get; set; }

		/// <summary>
		/// Enum.HasFlag is true only when every bit of flag is also set in the word.
		/// </summary>
		private bool HasTestRuleFlag(TestRuleFlags flag)            => ((TestRuleFlags)(int)this.testRuleOptions).HasFlag(flag);
		/// <summary>
		/// This sets or clears exactly the bits of flag and leaves the others alone; for example,
		/// clearing 0b0010 from 0b0110 gives 0b0100.
		/// </summary>
		private void SetTestRuleFlag(TestRuleFlags flag, bool value)
		{
			if ( value ) testRuleOptions |= (int)flag;
			else         testRuleOptions &= ~(long)(int)flag;
		}

		/// <summary>
		/// The getter is true when either Similar or Strict is set. The setter first clears the
		/// DuplicatesOptMask bits and then sets only Similar, so assigning true replaces a Strict
		/// choice with Similar.
		/// </summary>
		public bool IgnoreDublicates
		{
			get => HasTestRuleFlag(TestRuleFlags.Similar) || HasTestRuleFlag(TestRuleFlags.Strict);
			set
			{
				SetTestRuleFlag(TestRuleFlags.DuplicatesOptMask, false);
				SetTestRuleFlag(TestRuleFlags.Similar, value);
			}
		}

		/// <summary>
		/// The six listed types return false; any other value returns true, including numbers that
		/// are not in the enum.
		/// </summary>
		public bool TestTypeSituableForClearance
		{
			get
			{
				switch((TestTypeEnum)this.TestType)
				{
					case TestTypeEnum.Hard:
					case TestTypeEnum.TT_Tolerance:
					case TestTypeEnum.ToleranceSplit:
					case TestTypeEnum.Inside:
					case TestTypeEnum.FindDublicates:
					case TestTypeEnum.RequiredObjectProximityInside: return false;
				}
				return true;
			}
		}

		public SurfaceType SurfaceType
		{
			get
			{
				// Only a masked value that equals one of the case labels maps directly. Any other
				// combination, such as two surface bits set at once, is logged and read as
				// TopToTop.
				var rawSurface = (TestRuleFlags)testRuleOptions & (TestRuleFlags.TopToTop | TestRuleFlags.TopToBottom | TestRuleFlags.BottomToTop | TestRuleFlags.BottomToBottom);
				switch (rawSurface)
				{
					case TestRuleFlags.TopToBottom:    return SurfaceType.TopToBottom;
					case TestRuleFlags.DontCheck:
					case TestRuleFlags.TopToTop:       return SurfaceType.TopToTop;
					case TestRuleFlags.BottomToBottom: return SurfaceType.BottomToBottom;
					case TestRuleFlags.BottomToTop:    return SurfaceType.BottomToTop;
					default:
						Log.Write($"unexpected SurfaceFlags: {rawSurface}");
						return SurfaceType.TopToTop;
				}
			}
			set
			{
				// An unrecognised SurfaceType is logged, and DontCheck is then written in its
				// place.
				var rawSurface = TestRuleFlags.DontCheck;
				switch(value)
				{
					case SurfaceType.TopToTop:       rawSurface = TestRuleFlags.TopToTop; break;
					case SurfaceType.TopToBottom:    rawSurface = TestRuleFlags.TopToBottom; break;
					case SurfaceType.BottomToTop:    rawSurface = TestRuleFlags.BottomToTop; break;
					case SurfaceType.BottomToBottom: rawSurface = TestRuleFlags.BottomToBottom; break;
					default: Log.Write($"unexpected SurfaceType: {value}"); break;
				}

				// All four surface bits are cleared before the OR. Without this, switching from
				// TopToBottom to BottomToTop would leave both bits set, and the getter would then
				// log that value as unexpected.
				testRuleOptions &= ~((long)TestRuleFlags.TopToTop | (long)TestRuleFlags.TopToBottom | (long)TestRuleFlags.BottomToTop | (long)TestRuleFlags.BottomToBottom);
				testRuleOptions |= (int) rawSurface;
			}
		}


		public bool NotCollideInSameModel
		{
			get => HasTestRuleFlag(TestRuleFlags.NotCollideInSameModel);
			set => SetTestRuleFlag(TestRuleFlags.NotCollideInSameModel, value);
		}

		public bool NotCollideRooms
		{
			get => HasTestRuleFlag(TestRuleFlags.NotCollideRooms);
			set => SetTestRuleFlag(TestRuleFlags.NotCollideRooms, value);
		}
		public bool NotCollideAreas
		{
			get => HasTestRuleFlag(TestRuleFlags.NotCollideAreas);
			set => SetTestRuleFlag(TestRuleFlags.NotCollideAreas, value);
		}
		public bool NotCollideSpaces
		{
			get => HasTestRuleFlag(TestRuleFlags.NotCollideSpaces);
			set => SetTestRuleFlag(TestRuleFlags.NotCollideSpaces, value);
		}
		public bool NotCollideZones
		{
			get => HasTestRuleFlag(TestRuleFlags.NotCollideZones);
			set => SetTestRuleFlag(TestRuleFlags.NotCollideZones, value);
		}

		public int RequiredObjectCount { get; set; }
		/// <summary>
		/// The flag stores the negative, so a word with TouchIsNotClash clear reads as true. The
		/// setter inverts its value on the way in.
		/// </summary>
		public bool TouchIsClash
		{
			get => !HasTestRuleFlag(TestRuleFlags.TouchIsNotClash);
			set => SetTestRuleFlag(TestRuleFlags.TouchIsNotClash, !value);
		}

		/// <summary>
		/// This is inverted like TouchIsClash, and so is UseVerticalDistance below: a clear bit
		/// means the property is true.
		/// </summary>
		public bool CheckInside
		{
			get => !HasTestRuleFlag(TestRuleFlags.NotCheckInside);
			set => SetTestRuleFlag(TestRuleFlags.NotCheckInside, !value);
		}

		public bool UseVerticalDistance
		{
			get => !HasTestRuleFlag(TestRuleFlags.DontUseVerticalDistance);
			set => SetTestRuleFlag(TestRuleFlags.DontUseVerticalDistance, !value);
		}

		public static bool IsClearanceTest(int testType) => (TestTypeEnum)testType is TestTypeEnum.Clearance or TestTypeEnum.ClearanceSplit;

		/// <summary>
		/// Any int is cast unchecked, so a number outside the enum simply falls through to false.
		/// </summary>
		public static bool IsRequiredObject(int                    testType)  => IsRequiredObject((TestTypeEnum)testType);
		public static bool IsRequiredObject(TestTypeEnum testType)
		{
			switch (testType)
			{
				case TestTypeEnum.RequiredObjectDistOrProx:
				case TestTypeEnum.RequiredObjectProximity:
				case TestTypeEnum.RequiredObjectProximityIgnZ:
				case TestTypeEnum.RequiredObjectProximitySplit:
				case TestTypeEnum.RequiredObjectProximityInside: return true;
			}
			return false;
		}

		#region Serialization
		/// <summary>
		/// This reads until the stream ends, so the stream must hold only this message.
		/// </summary>
		public static SClashesTestRule Deserialize(System.IO.Stream stream)
		{
			var instance = new SClashesTestRule();
			Deserialize(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// This expects a varint byte count before the fields; Serialize does not write one by
		/// itself.
		/// </summary>
		public static SClashesTestRule DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SClashesTestRule();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SClashesTestRule DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SClashesTestRule();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SClashesTestRule Deserialize(byte[] buffer)
		{
			var instance = new SClashesTestRule();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SClashesTestRule Deserialize(byte[] buffer, ref SClashesTestRule instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Fields that are missing from the stream keep whatever value instance already had. A
		/// field that appears twice keeps the last value read.
		/// </summary>
		public static SClashesTestRule Deserialize(System.IO.Stream stream, ref SClashesTestRule instance)
		{

			int b;
			while (true)
			{
				b = stream.ReadByte();
				if (b == -1)
					break;

				switch (b)
				{
					// Each tag byte is (field << 3) | wire type. Bytes 8, 16, 32, 40 and 88 are
					// varint fields 1, 2, 4, 5 and 11; byte 26 is the length-delimited field 3.
					case 8:
						instance.IsCollideInFirstObject = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsCollideAsFirstObject = ProtocolParser.ReadBool(stream);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Tolerance);
						continue;
					case 32:
						// The value is read as 64 bits and truncated to int, which undoes the sign
						// extension done by Serialize. For example, -1 written as
						// 0xFFFFFFFFFFFFFFFF reads back as -1.
						instance.TestType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.testRuleOptions = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 88:
						instance.RequiredObjectCount = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// ReadKey finishes decoding keys that span more than one byte. Field 0 is
						// never valid, and any other unknown field is skipped according to its
						// wire type.
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static SClashesTestRule DeserializeLengthDelimited(System.IO.Stream stream, ref SClashesTestRule instance)
		{

			uint length = ProtocolParser.ReadUInt32(stream);
			// The limit is an absolute stream position, so the stream must support Position.
			var limit = length + stream.Position;

			while (true)
			{
				// Landing exactly on the limit ends the message. Going past it means a field read
				// crossed into the following bytes, so this throws instead of silently consuming
				// them.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				var b = stream.ReadByte();
				// If the stream ends before the limit is reached, the message was cut short.
				if (b == -1)
					throw new System.IO.EndOfStreamException();

				switch (b)
				{
					case 8:
						instance.IsCollideInFirstObject = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsCollideAsFirstObject = ProtocolParser.ReadBool(stream);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Tolerance);
						continue;
					case 32:
						instance.TestType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.testRuleOptions = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 88:
						instance.RequiredObjectCount = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static SClashesTestRule DeserializeLength(System.IO.Stream stream, int length, ref SClashesTestRule instance)
		{
			// The caller supplies the length here. For example, at Position 100 with length 20,
			// reading stops at 120.
			var limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				var b = stream.ReadByte();
				if (b == -1)
					throw new System.IO.EndOfStreamException();

				switch (b)
				{
					case 8:
						instance.IsCollideInFirstObject = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsCollideAsFirstObject = ProtocolParser.ReadBool(stream);
						continue;
					case 26:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Tolerance);
						continue;
					case 32:
						instance.TestType = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.testRuleOptions = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 88:
						instance.RequiredObjectCount = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Every field is written, even when it is zero or false, and no length prefix is written
		/// for the message as a whole.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SClashesTestRule instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteBool(stream, (bool)instance.IsCollideInFirstObject);

			stream.WriteByte(16);
			ProtocolParser.WriteBool(stream, (bool)instance.IsCollideAsFirstObject);

			stream.WriteByte(26);
			// Tolerance is first rendered into a pooled temporary stream, because its byte count
			// has to be written before its bytes.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3.Serialize(ms, instance.Tolerance);
				uint tolerance_length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, tolerance_length);
				ms.WriteTo(stream);
			}

			stream.WriteByte(32);
			// Casting to ulong sign-extends a negative TestType, so that value takes ten varint
			// bytes.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.TestType);

			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.testRuleOptions);

			stream.WriteByte(88);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.RequiredObjectCount);
		}
        /// <summary>
        /// No length prefix is added, so the bytes match Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(SClashesTestRule instance)
		{
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
		#endregion
    }
}
