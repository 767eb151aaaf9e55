/*
 * Packs tool fields into a byte block carried in messages and reads them back. The block is a
 * fixed four-byte header, a four-byte flags word, then only the fields whose flag bits are set,
 * each in network byte order. Encode and Decode must use the same field order (xml crc, stream id,
 * binary crc, msg id, latency), and EncodedSize must add up the same lengths. Whether a field is
 * present is inferred from its value: zero for the crcs and msg id, a negative stream id, and a
 * separate flag for latency.
 */
using System;
using System.Text;
using System.Net;

namespace BrireRen.Talvovio.Messaging.Tools.Sdkperf.Core {

	/// <summary>
	/// Tool data embedded in messages.
	/// 
	/// The following is encoded into a message: 
	///    MAGIC number
	///    FLAGS
	///    CRC Payload  --optional
	///    Stream ID    --optional
	///    CRC Binary   --optional
	///    MSG ID       --optional
	///    TIMESTAMP    --optional
	///    REPUBLISH    --boolean only
	/// </summary>
	public class ToolData {

		/// <summary>
		/// Decode returns without reading anything when the first four input bytes differ from this
		/// header.
		/// </summary>
		private static readonly byte[] TOOL_DATA_HEADER = { 0x50, 0x1a, 0xce , 0x01 };

        /// <summary>
        /// Bit values for the flags word. The republished bit carries no payload bytes.
        /// </summary>
        public static readonly int TOOLDATA_BIT_CRC_XMLBODY = 1;
        public static readonly int TOOLDATA_BIT_STREAM_ID = 2;
        public static readonly int TOOLDATA_BIT_RFFU2 = 4;
        public static readonly int TOOLDATA_BIT_CRC_BINATTACH = 8;
        public static readonly int TOOLDATA_BIT_MSG_ID = 0x10;
        public static readonly int TOOLDATA_BIT_LATENCY = 0x20;
        public static readonly int TOOLDATA_BIT_REPUBLISHED = 0x40;

		public const string PROP_CRC_XML_PAYLOAD = "x";
		public const string PROP_CRC_BIN_ATTACH = "b";
		public const string PROP_STREAM_ID = "s";
		public const string PROP_MESSAGE_ID = "m";
		public const string PROP_LATENCY = "l";
		public const string PROP_REPUBLISHED = "r";

		public const int PROP_MAX_LENGTH = 1;

		private long m_latency;
		private long m_msgId;
        private int m_streamId;
        private int m_crcBinAttach;
        private int m_crcXmlPayload;
        private bool m_republished;
        /// <summary>
        /// Kept separately because any latency value, including 0, counts as present once it is set
        /// through the property.
        /// </summary>
        private bool m_hasLatency;
        private int m_decodedSize;

        public ToolData() 
        {            
            // -1 means no stream id, since HasStreamId accepts 0 and above.
            m_streamId = -1;
            m_hasLatency = false;
		}        

        public long Latency
        {
            get { 
                return m_latency; 
            }
            set {
                m_latency = value;
                m_hasLatency = true;                
            }
        }

        public long MsgId
        {
            get { 
                return m_msgId; 
            }
            set {  
                m_msgId = value;
            }        
        }

        public int StreamId
        { 
            get {
                return m_streamId; 
            }
            set {  
                m_streamId = value; 
            }
        }

        public int CrcBinAttach { 
            get {  
                return m_crcBinAttach; 
            }
            set {  
                m_crcBinAttach = value; 
            }
        }

        public int CrcXmlPayload 
        {
            get { 
                return m_crcXmlPayload; 
            }
            set {  
                m_crcXmlPayload = value; 
            }
        }

        public bool Republished 
        {
            get { 
                return m_republished; 
            }
            set { 
                m_republished = value; 
            }
        }

		public int EncodedSize
        {
			get {
				// Header plus flags is 8 bytes. With latency and msg id set it grows by 8 + 8 to
				// 24; with only a stream id it becomes 12.
				int size = TOOL_DATA_HEADER.Length + 4; // magic + flags

				if ( HasLatency() ) {			
					size += 8; // timestamp
				}
				if ( HasMsgId() ) {			
					size += 8; // msgid
				}
				if ( HasStreamId() ) { 			
					size += 4; // stream id
				}
				if ( HasCrcBinAttach() ) { 			
					size += 4; // crc bin attach
				}
				if ( HasCrcXmlPayload() ) {		
					size += 4; // crc of XML payload
				}
				return size;
			}
		}

		public int DecodedSize
        {
			get {
				return m_decodedSize;
			}		
	    }

		public bool HasLatency()
        {
			return m_hasLatency;
		}

		public bool HasMsgId()
        {
			// Zero counts as absent here and for both crcs, so such a value is neither encoded nor
			// reported.
			return m_msgId != 0;
		}

		public bool HasStreamId()
        {
			return m_streamId >= 0;
		}

		public bool HasCrcBinAttach()
        {
			return m_crcBinAttach != 0;
		}

		public bool HasCrcXmlPayload()
        {
			return m_crcXmlPayload != 0;
		}

		/// <summary>
		/// Republished alone counts as data, since it travels as a flag bit with no other field.
		/// </summary>
		public bool HasData()
        {
			if ( HasLatency() ||
					HasMsgId() ||
					HasStreamId() ||
					HasCrcBinAttach() ||
					HasCrcXmlPayload() ||
					Republished ) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Restores the constructor's defaults, including stream id -1, and also resets DecodedSize
		/// to 0.
		/// </summary>
		public void Clear()
        {
			m_latency = 0;
			m_msgId = 0;
			m_streamId = -1;
			m_crcBinAttach = 0;
			m_crcXmlPayload = 0;
			m_decodedSize = 0;
			m_hasLatency = false;
			m_republished = false;
		}

		public void Encode( byte[] dest )
        {
			// The size check runs before anything is written, so a short buffer raises
			// OverflowException and is left unchanged.
			if ( EncodedSize > dest.Length )
            {
				throw new OverflowException ( "Encode destination too small" );
            }
			
			// header
			Array.Copy ( TOOL_DATA_HEADER, dest, TOOL_DATA_HEADER.Length );			
			int offset = TOOL_DATA_HEADER.Length;

			// flags
			int flags = 0;			
			// The flags slot is skipped for now and filled at the end, once every bit is known.
			offset += 4;
			
			// xml payload crc
			if ( HasCrcXmlPayload() )
            {
				// HostToNetworkOrder gives big-endian bytes on any host; for example, a value of 7
				// becomes 00 00 00 07.
				byte[] crc = BitConverter.GetBytes ( IPAddress.HostToNetworkOrder(m_crcXmlPayload) );
				Buffer.BlockCopy ( crc, 0, dest, offset, crc.Length);
				offset += crc.Length;
				flags |= TOOLDATA_BIT_CRC_XMLBODY;
			}
			
			// stream id
			if ( HasStreamId() )
            {
				byte[] id = BitConverter.GetBytes ( IPAddress.HostToNetworkOrder(m_streamId) ) ;
				Buffer.BlockCopy ( id, 0, dest, offset, id.Length );
				offset += id.Length;
				flags |= TOOLDATA_BIT_STREAM_ID;
			}
			
			// binary crc
			if ( HasCrcBinAttach() )
            {
				byte[] crc = BitConverter.GetBytes ( IPAddress.HostToNetworkOrder(m_crcBinAttach) ) ;
				Buffer.BlockCopy ( crc, 0, dest, offset, crc.Length );
				offset += crc.Length;
				flags |= TOOLDATA_BIT_CRC_BINATTACH;
			}
			
			// msg id
			if ( HasMsgId() )
            {
				byte[] id = BitConverter.GetBytes ( IPAddress.HostToNetworkOrder(m_msgId) ) ;
				Buffer.BlockCopy ( id, 0, dest, offset, id.Length );
				offset += id.Length;
				flags |= TOOLDATA_BIT_MSG_ID;
			}
			
			// latency
			if ( HasLatency() )
            {
				byte[] time = BitConverter.GetBytes ( IPAddress.HostToNetworkOrder(m_latency) );
				Buffer.BlockCopy ( time, 0, dest, offset, time.Length );
				offset += time.Length;
				flags |= TOOLDATA_BIT_LATENCY;
			}
			
			// republish flag
			if ( Republished ) 
            {
				flags |= TOOLDATA_BIT_REPUBLISHED;
			}
			
			// now fill in flags
			flags = IPAddress.HostToNetworkOrder(flags);
			byte[] flags_work = BitConverter.GetBytes ( flags );
			Buffer.BlockCopy ( flags_work, 0,  dest, TOOL_DATA_HEADER.Length, flags_work.Length );
		}

        /// <summary>
        /// Decode data
        /// </summary>
        /// 
        /// <param name="inputArray">Encoded tool data</param>
        public void Decode(byte[] inputArray) 
        {
		    // Clearing first means a rejected input leaves no fields from an earlier decode.
		    Clear();

            // Input shorter than header plus flags, or with a different header, returns silently
            // with DecodedSize 0 and HasData false.
            if (inputArray.Length >= TOOL_DATA_HEADER.Length + 4) 
            {
                for (int i = 0; i < TOOL_DATA_HEADER.Length; i++ )
                {
                    if (TOOL_DATA_HEADER[i] != inputArray[i])
                    {
                        return;
                    }
                }
			
			    // DecodedSize counts the bytes consumed so far and ends as the total block length.
			    m_decodedSize = TOOL_DATA_HEADER.Length;

			    // flags
			    int flags = BitConverter.ToInt32(inputArray, m_decodedSize ) ;
                flags = IPAddress.NetworkToHostOrder(flags);
			    m_decodedSize += 4;	
				
			    // xml payload crc
			    if ( (flags & TOOLDATA_BIT_CRC_XMLBODY ) > 0 ) 
                {
				    // Each field is bounds-checked before it is read. A truncated field clears
				    // every value read so far and then throws, so no partial result is left.
				    if ( m_decodedSize + 4 > inputArray.Length) 
                    {
					    Clear();
					    throw new IndexOutOfRangeException ( "Invalid tool data.  Out of bounds parsing msg xml payload integrity" );
				    }
				    int crc = BitConverter.ToInt32(inputArray, m_decodedSize) ;
                    crc = IPAddress.NetworkToHostOrder(crc);
                    this.CrcXmlPayload = crc;
				    m_decodedSize += 4;	
			    }
				
			    // stream id
			    if ( (flags & TOOLDATA_BIT_STREAM_ID ) > 0 ) 
                {
				    if ( m_decodedSize + 4 > inputArray.Length) 
                    {
					    Clear();
					    throw new IndexOutOfRangeException ( "Invalid tool data.  Out of bounds parsing msg stream id" );
				    }
				    int id = BitConverter.ToInt32(inputArray, m_decodedSize) ;
                    id = IPAddress.NetworkToHostOrder(id);
                    StreamId = id;
				    m_decodedSize += 4;	
			    }
			    
			    // binary crc
			    if ( (flags & TOOLDATA_BIT_CRC_BINATTACH ) > 0 ) 
                {
				    if ( m_decodedSize + 4 > inputArray.Length ) 
                    {
					    Clear();
					    throw new IndexOutOfRangeException ( "Invalid tool data.  Out of bounds parsing msg binary attachment integrity" );
				    }
				    int crc = BitConverter.ToInt32(inputArray, m_decodedSize ) ;
                    crc = IPAddress.NetworkToHostOrder(crc);
                    CrcBinAttach = crc;
				    m_decodedSize += 4;	
			    }
				
			    //  msg id
			    if ( (flags & TOOLDATA_BIT_MSG_ID ) > 0 ) 
                {
				    // Msg id and latency take 8 bytes each, so they are checked against 8 rather
				    // than 4.
				    if ( m_decodedSize + 8 > inputArray.Length ) 
                    {
					    Clear();
					    throw new IndexOutOfRangeException ( "Invalid tool data.  Out of bounds parsing msg id" );
				    }
				    long msgid = BitConverter.ToInt64 ( inputArray, m_decodedSize ) ;
                    msgid = IPAddress.NetworkToHostOrder(msgid);
                    this.MsgId = msgid;
				    m_decodedSize += 8;	
			    }
			    
			    // client timestamp latency
			    if ( (flags & TOOLDATA_BIT_LATENCY ) > 0 ) 
                {
				    if ( m_decodedSize + 8 > inputArray.Length ) 
                    {
					    Clear();
					    throw new IndexOutOfRangeException ( "Invalid tool data.  Out of bounds parsing latency" );
				    }
				    long time = BitConverter.ToInt64 ( inputArray, m_decodedSize ) ;
                    time = IPAddress.NetworkToHostOrder(time);
                    this.Latency = time;
				    m_decodedSize += 8;	
			    }
			    
			    // republish flag
			    if ( (flags & TOOLDATA_BIT_REPUBLISHED ) > 0 ) {
                    this.Republished = true;
			    }
            }
	    } // Decode        

        /// <summary>
        /// Lists only the fields that are present, one per line, and returns an empty string when
        /// none are set.
        /// </summary>
        public override String ToString() 
        {
            StringBuilder sb = new StringBuilder();

            if ( HasCrcXmlPayload() ) 
            {
                sb.AppendFormat ( " XML Payload Integrity   = {0}\n", m_crcXmlPayload );
            }
            if (HasCrcBinAttach()) 
            {
                sb.AppendFormat(" Bin attachment Integrity= {0}\n", m_crcBinAttach);
            }
            if (HasStreamId()) 
            {
                sb.AppendFormat(" Stream ID               = {0}\n", m_streamId);
            }
            if (HasMsgId()) 
            {
                sb.AppendFormat(" Msg ID                  = {0}\n", m_msgId);
            }
            if (HasLatency()) 
            {
                sb.AppendFormat(" Latency Time Stamp      = {0}\n", m_latency);
            }
            if ( Republished )
            {
                sb.AppendFormat ( " Republished             = {0}\n", m_republished );
            }

            return sb.ToString();
        }
	}
}
