/*
 * Provides symmetric encryption helpers, an XML snapshot of session state, a lenient
 * string-to-bool parser and WebSocket plumbing. The encryption helpers take a caller-configured
 * SymmetricAlgorithm and use its own Key and IV, so data only round-trips when both sides share
 * them; CreateKey hashes a passphrase into a 32-byte key for that use. ControllerPersistenceData
 * reads and writes its properties as UTF-8 XML, optionally through a crypto transform.
 * WebSocketHandlerBase accepts a socket, reassembles fragmented messages and passes them to
 * subclass handlers. WebSocketHub keeps a process-wide map of sockets by generated id for targeted
 * or broadcast text sends.
 */
using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.WebSockets;
using System.Xml;
using System.Xml.Serialization;
using QI;


namespace Fenrivo.WebForms
{

    #region SecurityTools
    /// <summary>
    /// Stateless helpers; the key material for each call comes from its arguments.
    /// </summary>
    public static class SecurityTools
    {
        #region byte[] CreateKey(string key)
        public static byte[] CreateKey(string key) => CreateKey(key, Encoding.UTF8);

        /// <summary>
        /// Returns the SHA-256 digest of the encoded string, which is 32 bytes whatever the input
        /// length and so fits a 256-bit AES key; the same string and encoding give the same key.
        /// </summary>
        public static byte[] CreateKey(string key, Encoding encoding)
        {
            byte[] keyInBytes = encoding.GetBytes(key);
            using (SHA256Managed sha = new SHA256Managed())
            {
                return sha.ComputeHash(keyInBytes, 0, keyInBytes.Length);
            }
        }
        #endregion

        #region string EncryptString(SymmetricAlgorithm aesAlg, string plainText)
        /// <summary>
        /// Encrypts the text, encoded by the StreamWriter's default UTF-8, with the algorithm's
        /// current Key and IV and returns the ciphertext as Base64; DecryptStringFromBase64
        /// reverses it given the same Key and IV.
        /// </summary>
        public static string EncryptString(SymmetricAlgorithm aesAlg, string plainText)
        {
            byte[] encrypted;

            // Create the streams used for encryption.
            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(plainText);
                    }

                    // Read only after the writer is disposed: closing it closes the CryptoStream,
                    // which writes the final padded block, so the array holds the complete
                    // ciphertext.
                    encrypted = msEncrypt.ToArray();
                }
            }

            // Return the encrypted bytes from the memory stream.
            return Convert.ToBase64String(encrypted);
        }
        #endregion

        #region string DecryptStringFromBase64(SymmetricAlgorithm aesAlg, string cipherText)
        /// <summary>
        /// Base64-decodes the input, then decrypts it with the algorithm's Key and IV and reads the
        /// plaintext as text; input that is not valid Base64 throws FormatException before any
        /// decryption.
        /// </summary>
        public static string DecryptStringFromBase64(SymmetricAlgorithm aesAlg, string cipherText)
        {
            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            // Create the streams used for decryption.
            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
            using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }
            return plaintext;
        }
        #endregion

        /// <summary>
        /// Lets a caller write plaintext, or ciphertext for DecryptData, straight into a stream
        /// through a BinaryWriter without building a byte array first.
        /// </summary>
        public delegate void EncryptDataCallback(BinaryWriter bw);

        #region byte[] EncryptData(SymmetricAlgorithm aesAlg, EncryptDataCallback callback)
        /// <summary>
        /// Runs the callback against a writer that feeds the encryptor and returns the encrypted
        /// bytes. Output length depends on the padding mode; with PKCS7 and a 16-byte block, 20
        /// bytes of input become 32.
        /// </summary>
        public static byte[] EncryptData(SymmetricAlgorithm aesAlg, EncryptDataCallback callback)
        {
            // Check arguments.
            if (aesAlg == null)
                throw new ArgumentNullException("aesAlg");

            // Create a MemoryStream to hold the encrypted bytes.
            MemoryStream msEncrypt = null;
            CryptoStream csEncrypt = null;
            BinaryWriter bwEncrypt = null;
            ICryptoTransform encryptor = null;

            try
            {
                // Create an encryptor to perform the stream transform.
                encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                msEncrypt = new MemoryStream();
                csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
                bwEncrypt = new BinaryWriter(csEncrypt);

                callback(bwEncrypt);

                // Pads and encrypts the last partial block; without it the array below would lack
                // the final block.
                csEncrypt.FlushFinalBlock();

                // The copy is taken before the finally block disposes the streams.
                return msEncrypt.ToArray();
            }
            finally
            {
                // Disposal runs both on success and when the callback throws; the null checks
                // cover failures before each object was created.
                encryptor?.Dispose();
                bwEncrypt?.Close();
                bwEncrypt?.Dispose();
                csEncrypt?.Dispose();
                msEncrypt?.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Delegates to EncryptByteArray with the data argument first.
        /// </summary>
        public static byte[] EncryptData(byte[] dataToEncrypt, SymmetricAlgorithm aesAlg)
        {
            return EncryptByteArray(dataToEncrypt, aesAlg);
        }

        #region byte[] EncryptByteArray(byte[] dataToEncrypt, SymmetricAlgorithm aesAlg)
        /// <summary>
        /// BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix, so decrypting the
        /// result returns exactly the input bytes.
        /// </summary>
        public static byte[] EncryptByteArray(byte[] dataToEncrypt, SymmetricAlgorithm aesAlg)
        {
            return EncryptData(aesAlg, bw => bw.Write(dataToEncrypt));
        }
        #endregion


        /// <summary>
        /// Inverse of EncryptByteArray: the raw ciphertext is written into a buffer and then
        /// decrypted.
        /// </summary>
        public static byte[] DecryptData(byte[] cipherText, SymmetricAlgorithm aesAlg)
        {
            return DecryptData(aesAlg, bw => bw.Write(cipherText));
        }

        #region byte[] DecryptData(SymmetricAlgorithm aesAlg, EncryptDataCallback encryptedDataWriteCallback)
        /// <summary>
        /// Collects ciphertext from the callback into memory, then decrypts it by reading through a
        /// CryptoStream. The ciphertext must be complete and produced with the same Key, IV and
        /// padding.
        /// </summary>
        public static byte[] DecryptData(SymmetricAlgorithm aesAlg, EncryptDataCallback encryptedDataWriteCallback)
        {
            // Check arguments.
            if (aesAlg == null)
                throw new ArgumentNullException("aesAlg");

            // Create a MemoryStream to hold the encrypted bytes.
            MemoryStream msEncrypt = null;
            CryptoStream csDecrypt = null;
            ICryptoTransform decryptor = null;
            BinaryWriter bwEncrypt = null;

            try
            {
                // Create a decryptor to perform the stream transform.
                decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                msEncrypt = new MemoryStream();
                bwEncrypt = new BinaryWriter(msEncrypt);

                encryptedDataWriteCallback(bwEncrypt);
                // Pushes the written bytes into the memory stream before it is rewound.
                bwEncrypt.Flush();

                // Rewinds so the CryptoStream reads the ciphertext from its first byte; left at
                // the end it would read nothing.
                msEncrypt.Position = 0;

                csDecrypt = new CryptoStream(msEncrypt, decryptor, CryptoStreamMode.Read);

                // The CryptoStream cannot seek, so ReadFully starts from its 32768-byte default
                // and grows as needed.
                return ReadFully(new BinaryReader(csDecrypt));
            }
            finally
            {
                decryptor?.Dispose();
                bwEncrypt?.Close();
                bwEncrypt?.Dispose();
                csDecrypt?.Close();
                csDecrypt?.Dispose();
                msEncrypt?.Close();
                msEncrypt?.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Reads a BinaryReader to end of stream and returns exactly the bytes read. The buffer
        /// starts at initialLength, else the seekable stream's length, else 32768, and doubles
        /// whenever it fills. Example with 40000 bytes from a non-seekable stream: 32768 are read,
        /// one extra byte is probed, the buffer grows to 65536 with read at 32769, then reading
        /// continues to 40000 and the result is trimmed. If the data ends exactly when the buffer
        /// fills, that buffer is returned untrimmed.
        /// </summary>
        public static byte[] ReadFully(this BinaryReader reader, long initialLength = 0)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            if (initialLength < 1)
            {
                if (reader.BaseStream != null && reader.BaseStream.CanSeek)
                {
                    initialLength = reader.BaseStream.Length;
                    // An empty seekable stream falls back to the same 32768-byte default.
                    if (reader.BaseStream.Length < 1)
                        initialLength = 32768;
                }
                else
                {
                    initialLength = 32768;
                }
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;
            int chunk;

            while ((chunk = reader.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // If we need to grow.
                if (read == buffer.Length)
                {
                    // A full buffer may mean either end of data or more to come; probing one byte
                    // tells them apart before any larger array is allocated.
                    int nextByte = reader.ReadByte();

                    // End of stream.
                    if (nextByte == -1)
                        return buffer;

                    // Doubling keeps the number of grow-and-copy steps logarithmic in the data
                    // size.
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }

            // Trims the unused tail of the buffer.
            byte[] result = new byte[read];
            Array.Copy(buffer, result, read);

            return result;
        }



        #region byte[] AddISO7816d4Padding(byte[] input)
        /// <summary>
        /// Returns a copy padded to the next multiple of 16 in ISO/IEC 7816-4 style: a 0x80 byte
        /// after the data, then zeros. A full extra block is added when the input is already
        /// aligned. Examples: 5 bytes give 16 (0x80 at index 5, zeros at 6 to 15); 15 bytes give 16
        /// with 0x80 last; 16 bytes give 32. Null or empty input is returned as is, without
        /// padding.
        /// </summary>
        public static byte[] AddISO7816d4Padding(byte[] input)
        {
            // Use ISO 7816-4 Padding - more secure countermaasure for padding encrypted data.
            if (input == null || input.Length == 0)
                return input;

            // First, ad the 0x80 marker
            int length = input.Length + 1;
            // Number of zero bytes needed after the marker to reach a multiple of 16, from 0 to
            // 15.
            int reminder = 0;

            // Calculate reminder
            while ((length + reminder) % 16 != 0)
                reminder++;

            // Array.Resize allocates a new array; the caller's array is left unchanged because
            // only this parameter is reassigned.
            Array.Resize(ref input, length + reminder);

            // Add the 0x80 marker after data
            input[length - 1] = 0x80;

            // Fill with 0x00 to make it multiple of 16
            for (int i = 0; i < reminder; i++)
                input[length + i] = 0;

            return input;
        }
        #endregion
    }
    #endregion


    #region public class ControllerPersistenceData
    /// <summary>
    /// XML-serializable snapshot of a controller's session. It holds a password and tokens as plain
    /// strings, which are only protected on disk when an encryptor or decryptor is supplied.
    /// </summary>
    public class ControllerPersistenceData
    {
        #region Data
        [XmlElement]
        public DateTime LastAccess { get; set; }
        [XmlElement]
        public string SessionTicket { get; set; }
        [XmlElement]
        public string SessionUserName { get; set; }
        [XmlElement]
        public string SessionPassword { get; set; }
        [XmlElement]
        public string NiaSaml2Token { get; set; }
        [XmlElement]
        public string NiaSessionIndex { get; set; }
        [XmlElement]
        public string NiaPersonalId { get; set; }
        [XmlElement]
        public string ActAsToken { get; set; }
        [XmlElement]
        public Configuration SessionConfiguration { get; set; }
        #endregion

        #region Methods
        #region static ControllerPersistenceData LoadFromFile(string fileName, ICryptoTransform decryptor)
        /// <summary>
        /// Deserializes a snapshot from the file, decrypting through the transform when one is
        /// given; it must match the transform SaveToFile used. A missing file throws, as does
        /// content that does not decrypt or parse.
        /// </summary>
        public static ControllerPersistenceData LoadFromFile(string fileName, ICryptoTransform decryptor)
        {
            ControllerPersistenceData data;
            XmlSerializer sessionPersistenceSerializer = new XmlSerializer(typeof(ControllerPersistenceData));
            using (var fs = File.OpenRead(fileName))
            {
                fs.Seek(0, SeekOrigin.Begin);
                if (decryptor != null)
                {
                    using (var decrypt = new CryptoStream(fs, decryptor, CryptoStreamMode.Read))
                    {
                        using (var reader = new StreamReader(decrypt, Encoding.UTF8))
                        {
                            data = sessionPersistenceSerializer.Deserialize(reader) as ControllerPersistenceData;
                        }
                    }
                }
                else
                {
                    using (var reader = new StreamReader(fs, Encoding.UTF8))
                    {
                        data = sessionPersistenceSerializer.Deserialize(reader) as ControllerPersistenceData;
                    }
                }
            }
            return data;
        }
        #endregion

        #region SaveToFile...
        /// <summary>
        /// Creates or overwrites the file with indented UTF-8 XML of this object, passed through
        /// the encryptor when one is given.
        /// </summary>
        public void SaveToFile(string fileName, ICryptoTransform encryptor)
        {
            XmlSerializer sessionPersistenceSerializer = new XmlSerializer(typeof(ControllerPersistenceData));
            using (FileStream fs = File.Create(fileName))
            {
                if (encryptor != null)
                {
                    using (var encrypt = new CryptoStream(fs, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(encrypt, Encoding.UTF8))
                        {
                            XmlWriter xw = XmlWriter.Create(writer, new XmlWriterSettings() { Encoding = Encoding.UTF8, Indent = true });
                            sessionPersistenceSerializer.Serialize(xw, this);
                        }
                    }
                }
                else
                {
                    using (StreamWriter writer = new StreamWriter(fs, Encoding.UTF8))
                    {
                        XmlWriter xw = XmlWriter.Create(writer, new XmlWriterSettings() { Encoding = Encoding.UTF8, Indent = true });
                        sessionPersistenceSerializer.Serialize(xw, this);
                    }
                }
            }
        }
        #endregion
        #endregion
    }
    #endregion


    #region public static class StringExtension
    public static class StringExtension
    {
        /// <summary>
        /// Returns the parsed value and discards whether the text was recognised, so unrecognised
        /// text gives false just like "false".
        /// </summary>
        public static bool ToBool(this string value)
        {
            return TryToBool(value, out _);
        }

        /// <summary>
        /// Tries, in order, an integer (non-zero means true), then "yes"/"no" ignoring case, then
        /// bool.TryParse. Examples: "0" gives false, "-3" true, "YES" true, "False" false; "maybe",
        /// null and empty all give false with isValidValue false.
        /// </summary>
        public static bool TryToBool(this string value, out bool isValidValue)
        {
            isValidValue = false;
            if (String.IsNullOrEmpty(value)) 
                return false;

            // Assumed valid until every parse has failed, when it is reset below.
            isValidValue = true;
            if (int.TryParse(value, out var number))
            {
                return number != 0;
            }

            if (value.Equals("yes", StringComparison.OrdinalIgnoreCase))
                return true;

            if (value.Equals("no", StringComparison.OrdinalIgnoreCase))
                return false;

            if(bool.TryParse(value, out var isBool))
                return isBool;

            isValidValue = false;
            return false;
        }
    }
    #endregion

    /// <summary>
    /// Base handler for WebSocket endpoints; subclasses implement the two receive callbacks and
    /// reply through SendAsync.
    /// </summary>
    public abstract class WebSocketHandlerBase : IHttpHandler
    {
        /// <summary>
        /// Set when the upgrade completes; null until HandleWebSocket runs.
        /// </summary>
        protected WebSocket Socket { get; private set; }
        protected HttpContext Context { get; private set; }
        /// <summary>
        /// Resolved from the HTTP context through QI.Controller.GetCurrentController before the
        /// socket is accepted.
        /// </summary>
        protected QI.Controller Controller { get; private set; }
        /// <summary>
        /// Single-slot async lock that lets only one SendAsync reach the socket at a time.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Requests that are not WebSocket upgrades are logged and otherwise ignored; for upgrades
        /// the context and controller are captured before accepting.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            QI.Controller.WriteToLog("WebSocketHandlerBase.ProcessRequest called.", true);
            if (context.IsWebSocketRequest)
            {
                this.Context = context;
                this.Controller = QI.Controller.GetCurrentController(this.Context, true);

                context.AcceptWebSocketRequest(HandleWebSocket);
            }
        }

        /// <summary>
        /// Receive loop for one connection, running until the socket leaves Open or the client
        /// sends Close. Each message is reassembled from 4096-byte receives into a fresh
        /// MemoryStream; a 10000-byte message arrives as 4096 + 4096 + 1808 before dispatch.
        /// </summary>
        private async Task HandleWebSocket(AspNetWebSocketContext wsContext)
        {
            this.Socket = wsContext.WebSocket;

            var buffer = new ArraySegment<byte>(new byte[4096]);

            while (Socket.State == WebSocketState.Open)
            {
                using (var ms = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await Socket.ReceiveAsync(buffer, CancellationToken.None);

                        // Answers the client's close handshake and ends the loop; fragments
                        // already gathered for an unfinished message are dropped.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                            return;
                        }

                        // Only result.Count bytes of the shared buffer belong to this fragment.
                        ms.Write(buffer.Array, buffer.Offset, result.Count);

                    } while (!result.EndOfMessage);

                    // Rewound so the reader starts at the message's first byte.
                    ms.Seek(0, SeekOrigin.Begin);

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        using (var reader = new StreamReader(ms, Encoding.UTF8))
                        {
                            var message = await reader.ReadToEndAsync();
                            // Not awaited: the loop returns to receiving at once, so handlers for
                            // successive messages can run concurrently and their exceptions do not
                            // reach this loop.
                            Task.Run(() => OnMessageReceived(message));
                        }
                    }
                    else
                    {
                        // Any message that is neither Close nor Text is treated as binary; ToArray
                        // copies it so the handler keeps its bytes after the stream is disposed.
                        byte[] data = ms.ToArray();
                        Task.Run(() => OnBinaryReceived(data));
                    }
                }
            }
        }

        /// <summary>
        /// Called on a thread-pool task for each complete text message, decoded as UTF-8.
        /// </summary>
        protected abstract Task OnMessageReceived(string message);
        protected abstract Task OnBinaryReceived(byte[] data);

        // Zavrni wrapperi za slanje poruka
        public async Task SendAsync(string text)
        {
            // Encodes as UTF-8; like every send here it goes out as a Text frame.
            await SendAsync(Encoding.UTF8.GetBytes(text));
        }

        public async Task SendAsync(byte[] data)
        {
            // Wraps the whole array without copying.
            await SendAsync(new ArraySegment<byte>(data));
        }

        /// <summary>
        /// Every send, including byte arrays, is framed as a single complete Text message. Sends
        /// go out one at a time, because a WebSocket allows only one send in progress.
        /// </summary>
        public async Task SendAsync(ArraySegment<byte> data)
        {
            await _sendLock.WaitAsync();
            try
            {
                await Socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// False because each instance holds one connection's socket, context and controller.
        /// </summary>
        public bool IsReusable => false;
    }

    /// <summary>
    /// Process-wide registry of sockets addressed by generated ids, for pushing text to one client
    /// or to all.
    /// </summary>
    public static class WebSocketHub
    {
        /// <summary>
        /// Concurrent map so registration, removal and enumeration can happen from different
        /// requests at once.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, WebSocket> _clients =
            new System.Collections.Concurrent.ConcurrentDictionary<string, WebSocket>();

        /// <summary>
        /// Stores the socket under a new GUID in format N (32 hex digits, no hyphens) and returns
        /// that id, which the caller needs for Unregister and SendToClient.
        /// </summary>
        public static string Register(WebSocket socket)
        {
            var id = Guid.NewGuid().ToString("N");
            _clients.TryAdd(id, socket);
            return id;
        }

        public static void Unregister(string id)
        {
            _clients.TryRemove(id, out _);
        }

        /// <summary>
        /// Does nothing for unknown ids or sockets that are no longer Open.
        /// </summary>
        public static async Task SendToClient(string id, string message)
        {
            if (_clients.TryGetValue(id, out WebSocket ws) && ws.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }

        /// <summary>
        /// Sends to each open socket in turn, awaiting each send before the next; the concurrent
        /// dictionary's enumerator tolerates adds and removes during the loop.
        /// </summary>
        public static async Task Broadcast(string message)
        {
            var buffer = Encoding.UTF8.GetBytes(message);
            foreach (var kvp in _clients)
            {
                var ws = kvp.Value;
                if (ws.State == WebSocketState.Open)
                {
                    await ws.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
        }
    }
}
