/*
 * Holds one marker operation as a message: a request code and source, the inputs sent (in_*
 * fields, tags, file paths), the outputs returned (out_* fields) and the result status, and reads
 * and writes it in protocol buffer wire format with hand-written code on SilentOrbit's
 * ProtocolParser. The nested Result carries a numeric id and two texts and converts to and from
 * amazon.lib.ResultInfo, and the operation's own ResInfo goes through it. Each message type has
 * three readers, one that runs to end of stream, one that reads a length prefix and one that takes
 * an explicit length; they share one field switch and differ only in how they stop. Fields 1 to 15
 * are matched on a one-byte key, and fields 16 to 30 are matched after ProtocolParser.ReadKey
 * decodes a two-byte key. Serialize writes fields in field-number order and sizes each nested
 * message in a pooled memory stream before writing it. Several public fields have no field number
 * and exist in memory only.
 */
using System.IO;

using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using amazon.lib;

namespace vim
{
	/// <summary>
	/// A mutable carrier of public fields and properties, with no check on assignment. Only the
	/// members that have a protobuf field number are written by Serialize and read back by the
	/// Deserialize methods; the comments below give each member's number.
	/// </summary>
	public class SMarkerOperation
	{
		/// <summary>
		/// Operation kinds, written to the wire as field 1 by their numeric value. The names in the
		/// last group are aliases that share the numbers above, so MARKER_SYNC and Change are both
		/// 2 and compare equal, and Enum.ToString on such a value may return either name. A number
		/// read from the wire is cast without a range check, so an unknown code such as 40 arrives
		/// as an unnamed Code value.
		/// </summary>
		public enum Code
		{
			Add = 0,
			Get = 1,
			Change = 2,
			Delete = 3,
			AddComments = 4,
			Readed = 5,
			ReadedComments = 6,
			GetChanges = 7,
			GetComments = 8,
			AddTags = 9,
			EditTags = 10,
			DelTags = 11,
			FileUpload = 12,
			AddStatuses = 13,
			AddWorkflow = 14,
			AddTypes = 15,
			DeleteDefaultType = 16,
			// Codes MarkerAPI.Cache.OperationComplete (Cache.cs) handles; not sent by this build.
			Hide = 17, Unhide = 18, File_Delete_Image = 19, File_Delete_Marker = 20, File_Delete_LCF = 21,
			// The web client's (MarkerWebAPI's) names of the codes above, for the operations MarkerAPI sends it.
			LIB_SAVE_FILE = FileUpload, MARKER_ADD = Add, MARKER_ADD_COMMENT = AddComments, MARKER_CUSTOM_ADD_STATUS = AddStatuses, MARKER_CUSTOM_ADD_TYPE = AddTypes, MARKER_CUSTOM_ADD_WORKFLOW = AddWorkflow, MARKER_CUSTOM_DELETE_TYPE = DeleteDefaultType, MARKER_DELETE = Delete, MARKER_GET = Get, MARKER_GET_ALL_CHANGES = GetChanges, MARKER_GET_COMMENTS = GetComments, MARKER_READ = Readed, MARKER_READ_COMMENTS = ReadedComments, MARKER_SYNC = Change, PROJECT_ADD_MARKER_TAGS = AddTags, PROJECT_DEL_MARKER_TAGS = DelTags, PROJECT_EDIT_MARKER_TAGS = EditTags
		}

		/// <summary>
		/// Where an operation comes from, written as field 30 through origin_src. RegularOffline is
		/// 0, the value the readers set before parsing, so a message without field 30 comes back as
		/// RegularOffline.
		/// </summary>
		public enum Src
		{
			RegularOffline = 0,
			Regular = 1,
			Remote = 2,
			Import = 3,
			ClashImport = 4,
			Convert = 5,
			RClashImport = 6
		}

		/// <summary>
		/// Outcome of one operation: a numeric status id, an info text and a user-facing text.
		/// Inside an operation it appears once as field 12 (result) or repeated as field 13
		/// (results), each time as a length-prefixed message.
		/// </summary>
		public class Result
		{
			/// <summary>
			/// Field 1, a varint. It holds either an amazon.lib.Result value cast to int or one of
			/// the Id values below, and ResInfo tells the two apart.
			/// </summary>
			public int id { get; set; }
			public string info { get; set; }
			public string user_info { get; set; }
			// Result ids of failed AddComments uploads (Cache.OperationComplete); above every amazon.lib.Result value.
			public enum Id { REMOTE_CONNECTION_FAILED = 1001, MODIFICATION_UPLOAD_FAILED = 1002 }

			/// <summary>
			/// Builds a new ResultInfo on each get. An id that names an amazon.lib.Result member is
			/// used as is, and any other id becomes UnexpectedError while info and user_info are
			/// still passed through, so the text is not lost. Example: id 1002
			/// (MODIFICATION_UPLOAD_FAILED) is not a member there, so ResInfo reports
			/// UnexpectedError together with the stored info.
			/// </summary>
			public ResultInfo ResInfo
			{
				get
				{
					bool isDefined = Enum.IsDefined(typeof(amazon.lib.Result), id);
					amazon.lib.Result resInfoKey = isDefined ?
						(amazon.lib.Result)id :
						amazon.lib.Result.UnexpectedError;
					// user_info is not a constructor argument, so it is copied in by an object
					// initializer after construction.
					return new ResultInfo(resInfoKey, info, null) { user_info = user_info };
				}
			}

			#region Constructors
			/// <summary>
			/// Used by the readers, which start from the defaults: id 0 and null texts.
			/// </summary>
			public Result(){}
			/// <summary>
			/// Reverse of ResInfo: it stores the enum as its int, so for a defined res, new
			/// Result(x).ResInfo gives back the same res, info and user_info as x.
			/// </summary>
			public Result(ResultInfo resInfo)
			{
				id = (int)resInfo.res;
				info = resInfo.info;
				user_info = resInfo.user_info;
			}
			#endregion

			#region Serialization
			/// <summary>
			/// Reads a Result that fills the rest of the stream. It stops only at end of stream, so
			/// nothing else may follow this message in the stream.
			/// </summary>
			public static vim.SMarkerOperation.Result Deserialize(System.IO.Stream stream)
			{
				vim.SMarkerOperation.Result instance = new vim.SMarkerOperation.Result();
				vim.SMarkerOperation.Result.Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Reads a Result that starts with a varint length, the form used when a Result is
			/// nested inside an operation.
			/// </summary>
			public static vim.SMarkerOperation.Result DeserializeLengthDelimited(System.IO.Stream stream)
			{
				vim.SMarkerOperation.Result instance = new vim.SMarkerOperation.Result();
				
				vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Reads exactly length bytes as a Result, with no prefix, for callers that know the
			/// size some other way.
			/// </summary>
			public static vim.SMarkerOperation.Result DeserializeLength(System.IO.Stream stream, int length)
			{
				vim.SMarkerOperation.Result instance = new vim.SMarkerOperation.Result();
				
				vim.SMarkerOperation.Result.DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Parses a whole byte array as one Result. The MemoryStream ends where the array ends,
			/// which gives the stream reader the end-of-stream stop it needs.
			/// </summary>
			public static vim.SMarkerOperation.Result Deserialize(byte[] buffer)
			{
				vim.SMarkerOperation.Result instance = new vim.SMarkerOperation.Result();
				using (var ms = new MemoryStream(buffer))
					vim.SMarkerOperation.Result.Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Same as above but fills an instance the caller supplies. Fields absent from the
			/// buffer keep the values that instance already had, and a field that appears again
			/// overwrites the earlier value.
			/// </summary>
			public static vim.SMarkerOperation.Result Deserialize(byte[] buffer, vim.SMarkerOperation.Result instance)
			{
				using(var ms = new MemoryStream(buffer))
					vim.SMarkerOperation.Result.Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Core reader: it takes one key byte at a time until ReadByte returns -1. Each known
			/// key is the protobuf key of a field, the field number shifted left by three and ORed
			/// with the wire type; for example, 18 = 2&lt;&lt;3 | 2 is info as a length-delimited
			/// string. When a field appears twice, the last value wins.
			/// </summary>
			public static vim.SMarkerOperation.Result Deserialize(System.IO.Stream stream, vim.SMarkerOperation.Result instance)
			{
                            while(true)
                            {
                                var keyByte = stream.ReadByte();
                                if (keyByte == -1)
                                    break;
                                switch (keyByte)
                                {
                                    // Key 8 is field 1 as a varint. The cast narrows the 64-bit
                                    // value to int.
                                    case 8:
                                        instance.id = (int)ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    // Key 18 is field 2 and key 26 is field 3, both
                                    // length-delimited strings.
                                    case 18:
                                        instance.info = ProtocolParser.ReadString(stream);
                                        continue;
                                    case 26:
                                        instance.user_info = ProtocolParser.ReadString(stream);
                                        continue;
                                    default:
                                        // Any other byte begins a key the switch does not list.
                                        // ReadKey finishes decoding it, since a key can span more
                                        // bytes, so that its wire type tells SkipKey how much to
                                        // skip.
                                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                        switch (key.Field) 
                                        {
                                        	// Field number 0 does not occur in valid protobuf
                                        	// data, so reaching it means the reader has lost its
                                        	// place in the bytes, and it stops with an
                                        	// IOException.
                                        	case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        }
                                        // Unknown fields are skipped whole, so data that carries
                                        // extra fields still parses and their values are dropped.
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
                                }
                            }
                            
				return instance;
			}



			/// <summary>
			/// Reads the varint length prefix, then parses until the stream position reaches the
			/// end of that span. Position is read, so the stream must support it; a non-seekable
			/// stream throws NotSupportedException. Example: a one-byte prefix of 5 read at
			/// position 10 leaves Position at 11, so the loop stops at 16.
			/// </summary>
			public static vim.SMarkerOperation.Result DeserializeLengthDelimited(Stream stream, vim.SMarkerOperation.Result instance)
			{
				// The length is read first so that Position on the next line already points past
				// the prefix.
				long length = ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
                        		while(true)
					{
						// Landing exactly on the limit ends the message. Passing it means a field
						// read went over the declared size, and that is reported as
						// InvalidOperationException rather than reading on into whatever follows.
						if(stream.Position >= limit)
						{
							if(stream.Position == limit)
								break;
							else
								throw new System.InvalidOperationException("Read past max limit");
						}
                                
						// Unlike the whole-stream reader, here end of stream comes before the
						// declared length is used up, so it is an error.
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch (keyByte)
						{
                                    case 8:
                                        instance.id = (int)ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 18:
                                        instance.info = ProtocolParser.ReadString(stream);
                                        continue;
                                    case 26:
                                        instance.user_info = ProtocolParser.ReadString(stream);
                                        continue;
							default:
                                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                        switch (key.Field) 
                                        {
                                        	case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        }
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
						}
					}
                                
				return instance;
			}

			/// <summary>
			/// Same loop as DeserializeLengthDelimited, but the caller gives the span length and no
			/// prefix is read. Length 0 returns the instance unchanged, and a negative length puts
			/// the limit behind Position and throws InvalidOperationException on the first check.
			/// </summary>
			public static vim.SMarkerOperation.Result DeserializeLength(Stream stream, int length, vim.SMarkerOperation.Result instance)
			{
				long limit = stream.Position + length;
                        		while(true)
					{
						if(stream.Position >= limit)
						{
							if(stream.Position == limit)
								break;
							else
								throw new System.InvalidOperationException("Read past max limit");
						}
                                
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch (keyByte)
						{
                                    case 8:
                                        instance.id = (int)ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    case 18:
                                        instance.info = ProtocolParser.ReadString(stream);
                                        continue;
                                    case 26:
                                        instance.user_info = ProtocolParser.ReadString(stream);
                                        continue;
							default:
                                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                        switch (key.Field) 
                                        {
                                        	case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        }
                                        ProtocolParser.SkipKey(stream, key);
                                        continue;
						}
					}
                                
				return instance;
			}
			/// <summary>
			/// Writes id as field 1 on every call, even when it is 0. Each text is written only
			/// when it is not null, so an empty string is still written. The fields go out in order
			/// 1, 2, 3, though the switch-based reader accepts them in any order.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, vim.SMarkerOperation.Result instance)
			{
			        // id goes through a cast to ulong, so a negative id is sign-extended and
			        // written as a ten-byte varint.
			        stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
				if(instance.info != null)
				{
				    stream.WriteByte(18);
				    ProtocolParser.WriteString(stream, instance.info);
				}
				if(instance.user_info != null)
				{
				    stream.WriteByte(26);
				    ProtocolParser.WriteString(stream, instance.user_info);
				}
			}
			
			/// <summary>
			/// Serializes into a pooled stream and returns its bytes without a length prefix, so
			/// the result pairs with Deserialize(byte[]). ToArray copies the bytes into a new
			/// array, so the array stays valid after the using block disposes the stream.
			/// </summary>
			public static byte[] SerializeToBytes(vim.SMarkerOperation.Result instance)
			{
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SMarkerOperation.Result.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			
			#endregion
		}

        /// <summary>
        /// Field 1. The readers set it to Add before parsing, so a message without field 1 reads
        /// back as Add, which is also the value 0.
        /// </summary>
        public Code code { get; set; }

        /// <summary>
        /// Backing field for src. The readers and Serialize never use it.
        /// </summary>
        private Src _src;
        /// <summary>
        /// The source that goes on the wire as field 30. The src setter assigns it together with
        /// _src, but the readers assign only this property. After a read, src keeps its old value,
        /// RegularOffline on a new instance, and origin_src holds the value from the wire.
        /// </summary>
        public Src origin_src { get; set; }
        /// <summary>
        /// Setting src also overwrites origin_src. The two differ only when origin_src is assigned
        /// by itself, as the readers do.
        /// </summary>
        public Src src
        {
            get { return _src; }
            set { this.origin_src = _src = value; }
        }
        /// <summary>
        /// Plain flag with no field number. Serialize does not write it, and IsOnline neither reads
        /// nor updates it.
        /// </summary>
        public bool isOnline;
        /// <summary>
        /// True only for Regular, ClashImport and RClashImport; RegularOffline, Remote, Import and
        /// Convert give false. Example: IsOnline(Src.Remote) is false.
        /// </summary>
        public static bool IsOnline(Src src)
        {
            return src == Src.Regular || src == Src.ClashImport || src == Src.RClashImport;
        }


        /// <summary>
        /// This field and the next three have no field number, so they are lost across Serialize
        /// and a read.
        /// </summary>
        public bool delete_not_available;
        public ralveto.ProjectReference projectReference;
        public string projectUuid;
        /// <summary>
        /// Field 2, a length-prefixed SMarker. If in_marker is already set when a reader finds this
        /// field, the bytes are read into that object instead of a new one.
        /// </summary>
        public SMarker in_marker { get; set; }
        /// <summary>
        /// Field 3, repeated: each occurrence on the wire appends one comment, in wire order.
        /// </summary>
        public List<SMarker.Comment> in_comments { get; set; }
        /// <summary>
        /// No field number; Serialize does not write it.
        /// </summary>
        public int from_last_order_comments;

        /// <summary>
        /// Field 4, read and written the same way as in_marker.
        /// </summary>
        public SMarker out_marker { get; set; }
        /// <summary>
        /// Field 5, repeated in the same way as in_comments.
        /// </summary>
        public List<SMarker.Comment> out_comments { get; set; }
        /// <summary>
        /// Field 6, a varint that Serialize writes even when it is 0.
        /// </summary>
        public int comments_readed { get; set; }

        /// <summary>
        /// Field 7, repeated: each tag is written as its own key and string in list order, and is
        /// read back by appending.
        /// </summary>
        public List<string> tags { get; set; }

        /// <summary>
        /// Field 8, written on every call.
        /// </summary>
        public bool import { get; set; }
        /// <summary>
        /// Field 9, written only when it is not null.
        /// </summary>
        public string new_tag { get; set; }
        /// <summary>
        /// out_markers and the four sync fields below have no field number, and Serialize does not
        /// write them.
        /// </summary>
        public List<SMarker> out_markers;

        public string synchronized;
        public bool sync_complete;
        public float sync_progress;
        public bool sync_background;

        /// <summary>
        /// Field 10, stored as DateTime.Ticks in a varint. Only the tick count travels, so
        /// DateTime.Kind comes back as Unspecified. The default DateTime has 0 ticks and is written
        /// as a single zero byte.
        /// </summary>
        public DateTime created { get; set; }
        /// <summary>
        /// No field number; Serialize does not write it.
        /// </summary>
        public List<SMarker.Comment> out_empty_diffs;

        /// <summary>
        /// Field 11, a 64-bit varint written on every call; nothing in this code gives its bits a
        /// meaning.
        /// </summary>
        public ulong uploading_fields { get; set; }

        /// <summary>
        /// With no result set, it returns UnexpectedError with null info, so callers get a value
        /// rather than a NullReferenceException; otherwise it defers to Result.ResInfo.
        /// </summary>
        public ResultInfo ResInfo
        {
            get { return result == null ? new ResultInfo(amazon.lib.Result.UnexpectedError, null, null) : result.ResInfo; }
        }

        /// <summary>
        /// Field 12, a single length-prefixed Result. A later occurrence is read into the existing
        /// object.
        /// </summary>
        public Result result { get; set; }
        /// <summary>
        /// Field 13, repeated Result messages appended in wire order.
        /// </summary>
        public List<Result> results { get; set; }

        /// <summary>
        /// Field 14, written only when it is not null.
        /// </summary>
        public string local_file_path { get; set; }
        /// <summary>
        /// Field 15, the only fixed64 field: wire type 1, eight bytes, key 121 = 15&lt;&lt;3 | 1.
        /// </summary>
        public ulong local_file_hash { get; set; }
        /// <summary>
        /// Field 16, the first field whose key needs two bytes.
        /// </summary>
        public string full_file_path { get; set; }
        
        /// <summary>
        /// project and EXTRAS have no field number. [NonSerialized] marks them for .NET's
        /// formatter-based serialization, while the protobuf methods here leave them out because
        /// those methods list their fields by hand.
        /// </summary>
        [NonSerialized]
        public ralveto.Project project;
        // Optional caller data, not serialized; a List<SMarker> here gathers the bodies whose status
        // changed (Cache.OperationComplete).
        [NonSerialized]
        public object EXTRAS;

        /// <summary>
        /// Fields 17 and 18, booleans written on every call.
        /// </summary>
        public bool clash_sync { get; set; }
        public bool rclash_sync { get; set; }

        /// <summary>
        /// Field 19, written only when it is not null.
        /// </summary>
        public string initiator_email { get; set; }
        /// <summary>
        /// No field number; Serialize does not write it.
        /// </summary>
        public long db_id;

        /// <summary>
        /// Fields 21 to 26 are the repeated custom lists: in_statuses is 21, out_statuses 22,
        /// in_workflows 23, out_workflows 24, in_types 25 and out_types 26. Each element is framed
        /// as a length-prefixed message.
        /// </summary>
        public List<SMarker.CustomStatus> in_statuses;
        public List<SMarker.CustomStatus> out_statuses;
        public List<SMarker.CustomWorkflow> in_workflows;
        public List<SMarker.CustomWorkflow> out_workflows;

        public List<SMarker.CustomType> in_types;
        public List<SMarker.CustomType> out_types;

        /// <summary>
        /// Field 20. This is separate from projectUuid above, which is not serialized.
        /// </summary>
        public string project_uuid { get; set; }
        /// <summary>
        /// Fields 27 and 28, each written only when it is not null.
        /// </summary>
        public string delete_type_uuid { get; set; }
        public string replacement_type_uuid { get; set; }
        /// <summary>
        /// Field 29, a single CustomType that Serialize writes on every call, even when no other
        /// type field is set.
        /// </summary>
        public SMarker.CustomType out_type;

        /// <summary>
        /// No field number; Serialize does not write it.
        /// </summary>
        public bool isEnableRenameCustomGuids;

        #region Serialization

        /// <summary>
        /// Reads an operation that fills the rest of the stream, stopping only at end of stream.
        /// </summary>
        public static vim.SMarkerOperation Deserialize(System.IO.Stream stream)
        {
            vim.SMarkerOperation instance = new vim.SMarkerOperation();
            vim.SMarkerOperation.Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads one varint length prefix and then exactly that many bytes.
        /// </summary>
        public static vim.SMarkerOperation DeserializeLengthDelimited(System.IO.Stream stream)
        {
            vim.SMarkerOperation instance = new vim.SMarkerOperation();

            vim.SMarkerOperation.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes, with no prefix.
        /// </summary>
        public static vim.SMarkerOperation DeserializeLength(System.IO.Stream stream, int length)
        {
            vim.SMarkerOperation instance = new vim.SMarkerOperation();

            vim.SMarkerOperation.DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Parses the whole array as one operation; it pairs with SerializeToBytes.
        /// </summary>
        public static vim.SMarkerOperation Deserialize(byte[] buffer)
        {
            vim.SMarkerOperation instance = new vim.SMarkerOperation();
            using (var ms = new MemoryStream(buffer))
                vim.SMarkerOperation.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Parses into an existing instance; the core reader below shows which earlier values are
        /// kept and which are replaced.
        /// </summary>
        public static vim.SMarkerOperation Deserialize(byte[] buffer, vim.SMarkerOperation instance)
        {
            using (var ms = new MemoryStream(buffer))
                vim.SMarkerOperation.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core reader. Before parsing it resets code and origin_src and makes sure every repeated
        /// list exists, so callers can add to the lists without null checks. Other scalar fields
        /// are not reset, so on a reused instance a field missing from the data keeps its old value
        /// and the lists grow instead of starting over. Fields 1 to 15 are matched on one key byte
        /// and fields 16 to 30 after ReadKey.
        /// </summary>
        public static vim.SMarkerOperation Deserialize(System.IO.Stream stream, vim.SMarkerOperation instance)
        {
            // This reset makes a message without field 1 mean Add (0).
            instance.code = Code.Add;
            // A list is created only when it is null. An existing list keeps its contents, so
            // parsing twice into one instance puts the second message's items after the first's.
            if (instance.in_comments == null)
                instance.in_comments = new List<SMarker.Comment>();
            if (instance.out_comments == null)
                instance.out_comments = new List<SMarker.Comment>();
            if (instance.tags == null)
                instance.tags = new List<string>();
            if (instance.results == null)
                instance.results = new List<Result>();
            if (instance.in_statuses == null)
                instance.in_statuses = new List<SMarker.CustomStatus>();
            if (instance.out_statuses == null)
                instance.out_statuses = new List<SMarker.CustomStatus>();
            if (instance.in_workflows == null)
                instance.in_workflows = new List<SMarker.CustomWorkflow>();
            if (instance.out_workflows == null)
                instance.out_workflows = new List<SMarker.CustomWorkflow>();
            if (instance.in_types == null)
                instance.in_types = new List<SMarker.CustomType>();
            if (instance.out_types == null)
                instance.out_types = new List<SMarker.CustomType>();
            // Default for a message without field 30. The reader assigns origin_src, not src.
            instance.origin_src = Src.RegularOffline;
            while (true)
            {
                // End of stream is the normal end of a top-level message here, because nothing in
                // the data marks where the message stops.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // The varint is cast directly to Code, so values outside the enum are kept
                        // as unnamed numbers.
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // When in_marker already exists, the bytes are read into that object
                        // instead of a new one, so the object is not replaced.
                        if (instance.in_marker == null)
                            instance.in_marker = vim.SMarker.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
                        continue;
                    case 26:
                        // Each key 26 adds one comment, and the order on the wire is the order in
                        // the list.
                        instance.in_comments.Add(vim.SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        if (instance.out_marker == null)
                            instance.out_marker = vim.SMarker.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
                        continue;
                    case 42:
                        instance.out_comments.Add(vim.SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 48:
                        // The cast narrows the value to int.
                        instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        // Key 58 is field 7, length-delimited, with one string per occurrence.
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 64:
                        instance.import = ProtocolParser.ReadBool(stream);
                        continue;
                    case 74:
                        instance.new_tag = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        // Rebuilds the DateTime from ticks through the reverse of the cast
                        // Serialize used. A tick count beyond DateTime.MaxValue makes the
                        // constructor throw ArgumentOutOfRangeException.
                        instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 88:
                        instance.uploading_fields = ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        // Same reuse rule as in_marker: an existing result object is filled rather
                        // than replaced.
                        if (instance.result == null)
                            instance.result = vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream, instance.result);
                        continue;
                    case 106:
                        instance.results.Add(vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        instance.local_file_path = ProtocolParser.ReadString(stream);
                        continue;
                    case 121:
                        // Key 121 is 15<<3 | 1, wire type fixed64, so eight raw bytes follow
                        // instead of a varint.
                        instance.local_file_hash = ProtocolParser.ReadFixed64(stream);
                        continue;
                    default:
                        // Keys for fields 16 and up are two-byte varints whose first byte is 128
                        // or more, and none of the cases above match them; ReadKey reads the rest
                        // of the key. Example: field 16 as a string has key 16<<3 | 2 = 130, sent
                        // as the bytes 130, 1.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field 0 does not occur in valid data, so the stream is out of step.
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                // Each two-byte field is read only when its wire type is the one
                                // expected for it.
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.full_file_path = ProtocolParser.ReadString(stream);
                                continue;
                            case 17:
                                if (key.WireType == Wire.Varint)
                                    instance.clash_sync = ProtocolParser.ReadBool(stream);
                                continue;
                            case 18:
                                if (key.WireType == Wire.Varint)
                                    instance.rclash_sync = ProtocolParser.ReadBool(stream);
                                continue;
                            case 19:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.initiator_email = ProtocolParser.ReadString(stream);
                                continue;
                            case 20:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.project_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 21:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_statuses.Add(vim.SMarker.CustomStatus.DeserializeLengthDelimited(stream));
                                continue;
                            case 22:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_statuses.Add(vim.SMarker.CustomStatus.DeserializeLengthDelimited(stream));
                                continue;
                            case 23:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_workflows.Add(vim.SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
                                continue;
                            case 24:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_workflows.Add(vim.SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
                                continue;
                            case 25:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_types.Add(vim.SMarker.CustomType.DeserializeLengthDelimited(stream));
                                continue;
                            case 26:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_types.Add(vim.SMarker.CustomType.DeserializeLengthDelimited(stream));
                                continue;
                            case 27:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.delete_type_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 28:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.replacement_type_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 29:
                                if (key.WireType == Wire.LengthDelimited)
                                    vim.SMarker.CustomType.DeserializeLengthDelimited(stream, ref instance.out_type);
                                continue;
                            case 30:
                                if (key.WireType == Wire.Varint)
                                    instance.origin_src = (Src)ProtocolParser.ReadUInt64(stream);
                                continue;
                        }
                        // Field numbers with no case here are skipped whole by their wire type.
                        // This includes 31 and above, and also fields 1 to 15 that arrive with an
                        // unexpected wire type, such as key 10 for field 1 as length-delimited.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// Same defaults and field switch as the core reader, bounded by a varint length prefix.
        /// The stream must allow Position to be read.
        /// </summary>
        public static vim.SMarkerOperation DeserializeLengthDelimited(Stream stream, vim.SMarkerOperation instance)
        {
            instance.code = Code.Add;
            if (instance.in_comments == null)
                instance.in_comments = new List<SMarker.Comment>();
            if (instance.out_comments == null)
                instance.out_comments = new List<SMarker.Comment>();
            if (instance.tags == null)
                instance.tags = new List<string>();
            if (instance.results == null)
                instance.results = new List<Result>();
            if (instance.in_statuses == null)
                instance.in_statuses = new List<SMarker.CustomStatus>();
            if (instance.out_statuses == null)
                instance.out_statuses = new List<SMarker.CustomStatus>();
            if (instance.in_workflows == null)
                instance.in_workflows = new List<SMarker.CustomWorkflow>();
            if (instance.out_workflows == null)
                instance.out_workflows = new List<SMarker.CustomWorkflow>();
            if (instance.in_types == null)
                instance.in_types = new List<SMarker.CustomType>();
            if (instance.out_types == null)
                instance.out_types = new List<SMarker.CustomType>();
            instance.origin_src = Src.RegularOffline;
            // C# evaluates operands left to right, so ReadUInt32 consumes the prefix before
            // Position is read, and the limit counts from the first byte after the prefix.
            // Example: a one-byte prefix of 20 at position 0 gives a limit of 21.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (true)
            {
                // Stopping exactly at the limit ends the message; going past it throws, because a
                // field read ran beyond the declared span.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }

                // Running out of bytes before the limit is an error here, unlike in the
                // whole-stream reader.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.in_marker == null)
                            instance.in_marker = vim.SMarker.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
                        continue;
                    case 26:
                        instance.in_comments.Add(vim.SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        if (instance.out_marker == null)
                            instance.out_marker = vim.SMarker.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
                        continue;
                    case 42:
                        instance.out_comments.Add(vim.SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 48:
                        instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 64:
                        instance.import = ProtocolParser.ReadBool(stream);
                        continue;
                    case 74:
                        instance.new_tag = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 88:
                        instance.uploading_fields = ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        if (instance.result == null)
                            instance.result = vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream, instance.result);
                        continue;
                    case 106:
                        instance.results.Add(vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        instance.local_file_path = ProtocolParser.ReadString(stream);
                        continue;
                    case 121:
                        instance.local_file_hash = ProtocolParser.ReadFixed64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.full_file_path = ProtocolParser.ReadString(stream);
                                continue;
                            case 17:
                                if (key.WireType == Wire.Varint)
                                    instance.clash_sync = ProtocolParser.ReadBool(stream);
                                continue;
                            case 18:
                                if (key.WireType == Wire.Varint)
                                    instance.rclash_sync = ProtocolParser.ReadBool(stream);
                                continue;
                            case 19:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.initiator_email = ProtocolParser.ReadString(stream);
                                continue;
                            case 20:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.project_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 21:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_statuses.Add(vim.SMarker.CustomStatus.DeserializeLengthDelimited(stream));
                                continue;
                            case 22:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_statuses.Add(vim.SMarker.CustomStatus.DeserializeLengthDelimited(stream));
                                continue;
                            case 23:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_workflows.Add(vim.SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
                                continue;
                            case 24:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_workflows.Add(vim.SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
                                continue;
                            case 25:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_types.Add(vim.SMarker.CustomType.DeserializeLengthDelimited(stream));
                                continue;
                            case 26:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_types.Add(vim.SMarker.CustomType.DeserializeLengthDelimited(stream));
                                continue;
                            case 27:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.delete_type_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 28:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.replacement_type_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 29:
                                if (key.WireType == Wire.LengthDelimited)
                                    vim.SMarker.CustomType.DeserializeLengthDelimited(stream, ref instance.out_type);
                                continue;
                            case 30:
                                if (key.WireType == Wire.Varint)
                                    instance.origin_src = (Src)ProtocolParser.ReadUInt64(stream);
                                continue;
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// Same as DeserializeLengthDelimited, but the caller gives the length and no prefix is
        /// read. Length 0 leaves only the defaults set above.
        /// </summary>
        public static vim.SMarkerOperation DeserializeLength(Stream stream, int length, vim.SMarkerOperation instance)
        {
            instance.code = Code.Add;
            if (instance.in_comments == null)
                instance.in_comments = new List<SMarker.Comment>();
            if (instance.out_comments == null)
                instance.out_comments = new List<SMarker.Comment>();
            if (instance.tags == null)
                instance.tags = new List<string>();
            if (instance.results == null)
                instance.results = new List<Result>();
            if (instance.in_statuses == null)
                instance.in_statuses = new List<SMarker.CustomStatus>();
            if (instance.out_statuses == null)
                instance.out_statuses = new List<SMarker.CustomStatus>();
            if (instance.in_workflows == null)
                instance.in_workflows = new List<SMarker.CustomWorkflow>();
            if (instance.out_workflows == null)
                instance.out_workflows = new List<SMarker.CustomWorkflow>();
            if (instance.in_types == null)
                instance.in_types = new List<SMarker.CustomType>();
            if (instance.out_types == null)
                instance.out_types = new List<SMarker.CustomType>();
            instance.origin_src = Src.RegularOffline;
            // A negative length puts the limit behind Position, which throws
            // InvalidOperationException on the first check.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.in_marker == null)
                            instance.in_marker = vim.SMarker.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarker.DeserializeLengthDelimited(stream, instance.in_marker);
                        continue;
                    case 26:
                        instance.in_comments.Add(vim.SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        if (instance.out_marker == null)
                            instance.out_marker = vim.SMarker.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarker.DeserializeLengthDelimited(stream, instance.out_marker);
                        continue;
                    case 42:
                        instance.out_comments.Add(vim.SMarker.Comment.DeserializeLengthDelimited(stream));
                        continue;
                    case 48:
                        instance.comments_readed = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.tags.Add(ProtocolParser.ReadString(stream));
                        continue;
                    case 64:
                        instance.import = ProtocolParser.ReadBool(stream);
                        continue;
                    case 74:
                        instance.new_tag = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 88:
                        instance.uploading_fields = ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        if (instance.result == null)
                            instance.result = vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream);
                        else
                            vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream, instance.result);
                        continue;
                    case 106:
                        instance.results.Add(vim.SMarkerOperation.Result.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        instance.local_file_path = ProtocolParser.ReadString(stream);
                        continue;
                    case 121:
                        instance.local_file_hash = ProtocolParser.ReadFixed64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.full_file_path = ProtocolParser.ReadString(stream);
                                continue;
                            case 17:
                                if (key.WireType == Wire.Varint)
                                    instance.clash_sync = ProtocolParser.ReadBool(stream);
                                continue;
                            case 18:
                                if (key.WireType == Wire.Varint)
                                    instance.rclash_sync = ProtocolParser.ReadBool(stream);
                                continue;
                            case 19:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.initiator_email = ProtocolParser.ReadString(stream);
                                continue;
                            case 20:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.project_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 21:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_statuses.Add(vim.SMarker.CustomStatus.DeserializeLengthDelimited(stream));
                                continue;
                            case 22:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_statuses.Add(vim.SMarker.CustomStatus.DeserializeLengthDelimited(stream));
                                continue;
                            case 23:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_workflows.Add(vim.SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
                                continue;
                            case 24:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_workflows.Add(vim.SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
                                continue;
                            case 25:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.in_types.Add(vim.SMarker.CustomType.DeserializeLengthDelimited(stream));
                                continue;
                            case 26:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.out_types.Add(vim.SMarker.CustomType.DeserializeLengthDelimited(stream));
                                continue;
                            case 27:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.delete_type_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 28:
                                if (key.WireType == Wire.LengthDelimited)
                                    instance.replacement_type_uuid = ProtocolParser.ReadString(stream);
                                continue;
                            case 29:
                                if (key.WireType == Wire.LengthDelimited)
                                    vim.SMarker.CustomType.DeserializeLengthDelimited(stream, ref instance.out_type);
                                continue;
                            case 30:
                                if (key.WireType == Wire.Varint)
                                    instance.origin_src = (Src)ProtocolParser.ReadUInt64(stream);
                                continue;
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// Writes fields in number order, 1 to 30. Scalars and booleans are written on every call,
        /// even at their defaults; strings and single messages are written only when not null; each
        /// list element gets its own key. Nested messages are first serialized into a pooled memory
        /// stream because their byte length has to come before them.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, vim.SMarkerOperation instance)
        {

            // code is written even when it is Add (0), so the output starts with key 8.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            if (instance.in_marker != null)
            {
                stream.WriteByte(18);
                // The nested message goes to a temporary stream first. Its Length becomes the
                // varint prefix, and WriteTo then copies its bytes after that prefix. The length
                // is cast to uint, to match the ReadUInt32 that the length-delimited readers here
                // use for prefixes.
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.SMarker.Serialize(ms, instance.in_marker);
                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }
            // A null list writes nothing and reads back as an empty list, because the readers
            // create any missing list.
            if (instance.in_comments != null)
                foreach (var i in instance.in_comments)
                {
                    stream.WriteByte(26);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.Comment.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.out_marker != null)
            {
                stream.WriteByte(34);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.SMarker.Serialize(ms, instance.out_marker);
                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }
            if (instance.out_comments != null)
                foreach (var i in instance.out_comments)
                {
                    stream.WriteByte(42);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.Comment.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            // Written on every call, even at 0.
            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.comments_readed);
            if (instance.tags != null)
                foreach (var i in instance.tags)
                {
                    stream.WriteByte(58);
                    ProtocolParser.WriteString(stream, i);
                }
            stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.import);
            if (instance.new_tag != null)
            {
                stream.WriteByte(74);
                ProtocolParser.WriteString(stream, instance.new_tag);
            }
            // Only Ticks is written, so DateTime.Kind is lost.
            stream.WriteByte(80);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
            stream.WriteByte(88);
            ProtocolParser.WriteUInt64(stream, instance.uploading_fields);
            // The single result goes out as field 12. The results list below repeats field 13 with
            // the same framing.
            if (instance.result != null)
            {
                stream.WriteByte(98);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.SMarkerOperation.Result.Serialize(ms, instance.result);
                    uint length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
                    ms.WriteTo(stream);
                }
            }
            if (instance.results != null)
                foreach (var i in instance.results)
                {
                    stream.WriteByte(106);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarkerOperation.Result.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.local_file_path != null)
            {
                stream.WriteByte(114);
                ProtocolParser.WriteString(stream, instance.local_file_path);
            }
            // Eight raw bytes on every call, even when the hash is 0.
            stream.WriteByte(121);
            ProtocolParser.WriteFixed64(stream, instance.local_file_hash);
            // From field 16 on, a key no longer fits in one byte, so each one is written as a
            // pre-encoded two-byte varint. Example: field 16 with wire type 2 is 16<<3 | 2 = 130.
            // Its low seven bits, 2, with the continuation bit give the first byte 130, and 130>>7
            // = 1 gives the second byte.
            if (instance.full_file_path != null)
            {
                // Key(16, Wire.LengthDelimited)
                stream.Write(new byte[] { 130, 1 }, 0, 2);
                ProtocolParser.WriteString(stream, instance.full_file_path);
            }
            // Key(17, Wire.Varint)
            stream.Write(new byte[] { 136, 1 }, 0, 2);
            // Booleans go out as varint 0 or 1 on every call, so reading this output sets both
            // sync flags, false included.
            ProtocolParser.WriteBool(stream, instance.clash_sync);
            // Key(18, Wire.Varint)
            stream.Write(new byte[] { 144, 1 }, 0, 2);
            ProtocolParser.WriteBool(stream, instance.rclash_sync);
            if (instance.initiator_email != null)
            {
                // Key(19, Wire.LengthDelimited)
                stream.Write(new byte[] { 154, 1 }, 0, 2);
                ProtocolParser.WriteString(stream, instance.initiator_email);
            }
            if (instance.project_uuid != null)
            {
                // Key(20, Wire.LengthDelimited)
                stream.Write(new byte[] { 162, 1 }, 0, 2);
                ProtocolParser.WriteString(stream, instance.project_uuid);
            }
            // Each status, workflow and type element is framed like the nested messages above,
            // with its own two-byte key, from 170, 1 for field 21 up to 210, 1 for field 26.
            if (instance.in_statuses != null)
                foreach (var i in instance.in_statuses)
                {
                    // Key(21, Wire.LengthDelimited)
                    stream.Write(new byte[] { 170, 1 }, 0, 2);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.CustomStatus.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.out_statuses != null)
                foreach (var i in instance.out_statuses)
                {
                    // Key(22, Wire.LengthDelimited)
                    stream.Write(new byte[] { 178, 1 }, 0, 2);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.CustomStatus.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.in_workflows != null)
                foreach (var i in instance.in_workflows)
                {
                    // Key(23, Wire.LengthDelimited)
                    stream.Write(new byte[] { 186, 1 }, 0, 2);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.CustomWorkflow.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.out_workflows != null)
                foreach (var i in instance.out_workflows)
                {
                    // Key(24, Wire.LengthDelimited)
                    stream.Write(new byte[] { 194, 1 }, 0, 2);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.CustomWorkflow.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.in_types != null)
                foreach (var i in instance.in_types)
                {
                    // Key(25, Wire.LengthDelimited)
                    stream.Write(new byte[] { 202, 1 }, 0, 2);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.CustomType.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.out_types != null)
                foreach (var i in instance.out_types)
                {
                    // Key(26, Wire.LengthDelimited)
                    stream.Write(new byte[] { 210, 1 }, 0, 2);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.SMarker.CustomType.Serialize(ms, i);
                        uint length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.delete_type_uuid != null)
            {
                // Key(27, Wire.LengthDelimited)
                stream.Write(new byte[] { 218, 1 }, 0, 2);
                ProtocolParser.WriteString(stream, instance.delete_type_uuid);
            }
            if (instance.replacement_type_uuid != null)
            {
                // Key(28, Wire.LengthDelimited)
                stream.Write(new byte[] { 226, 1 }, 0, 2);
                ProtocolParser.WriteString(stream, instance.replacement_type_uuid);
            }
            // Key(29, Wire.LengthDelimited)
            stream.Write(new byte[] { 234, 1 }, 0, 2);
            // Unlike the other nested fields, out_type has no null check here, so field 29 is
            // written on every call.
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.SMarker.CustomType.Serialize(ms, instance.out_type);
                uint length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                ms.WriteTo(stream);
            }
            // Key(30, Wire.Varint)
            stream.Write(new byte[] { 240, 1 }, 0, 2);
            // The writer sends origin_src, not src, so a reader gets back whichever of the two was
            // assigned last.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.origin_src);
        }

        /// <summary>
        /// Returns the operation's bytes without a length prefix, and Deserialize(byte[]) reads
        /// them back. ToArray copies the bytes, so the array stays valid after the pooled stream is
        /// disposed.
        /// </summary>
        public static byte[] SerializeToBytes(vim.SMarkerOperation instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SMarkerOperation.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
    }
}
