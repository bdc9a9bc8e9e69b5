/*
 * Controls a tag reader over a serial port: it sends framed commands, reads the reader's framed
 * replies and runs sale or return sessions that report each new tag. The DataReceived handler
 * parses every incoming frame. Tag frames are turned into Item events. All other replies go into a
 * shared queue, and each command sender polls that queue under _lock until its reply arrives, or
 * throws a TimeoutException once ReplyTimeout has passed without it. A
 * first OpenPort on each instance opens the port and then sets the channel, antenna and
 * demodulator in turn. StartSale or StartReturn then enters verify mode, and Cancel or Confirm
 * leaves it, with Confirm also writing the accepted tag list to a file under storagePath.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using Dorvavel.Util.ExtensionsMethods;
using Configuration;
using Payloads;
using Identity;
using NativeMemoryTools;
using States;

namespace ZALVETIA.Reader
{
    public partial class Reader : IDisposable
    {
        /// <summary>
        /// Event which is raised every time a tag has been read
        /// </summary>
        public event EventHandler<Item> TagRead;

        /// <summary>
        /// Folder that holds both the settings file and the files written by SaveFile.
        /// </summary>
        internal string storagePath;
        /// <summary>
        /// True while verify mode has been requested. ExitVerifyProtocol and EnterVerifyProtocol
        /// send their commands only when this flag shows the opposite state, so repeated calls send
        /// nothing.
        /// </summary>
        private bool _verifyCommunicationRunning;
        /// <summary>
        /// Mode stored by the wait loops once a verify-related reply arrives. EnterVerifyProtocol
        /// sends its command only when this is Idle.
        /// </summary>
        private ReadMode _mode;
        /// <summary>
        /// Session state. StartSale and StartReturn refuse to run unless it is NotDefined, and
        /// Cancel and Confirm set it back to NotDefined.
        /// </summary>
        private SessionState _status;
        private SerialPort _serialPort;
        /// <summary>
        /// Guards _output and _receptionTimes, which the receive thread fills while the caller's
        /// thread reads and clears them. Each wait loop takes it for one check of the queue head at
        /// a time.
        /// </summary>
        private readonly object _lock;
        private SettingsFile _settingsFile;
        /// <summary>
        /// Tags already reported in the current session, keyed by their 24-character text, with the
        /// local time of the read. It is cleared by EnterVerifyProtocol, Cancel and Confirm.
        /// </summary>
        private SortedList<string, DateTime> _receptionTimes;
        /// <summary>
        /// Non-tag replies in arrival order. HandleResponse adds to it, and the wait loops remove
        /// the reply they expect from its head.
        /// </summary>
        private Queue<TypedPayload> _output;
        /// <summary>
        /// Starts true and means the one-time reader setup is still pending. OpenPort clears it
        /// once setup has finished.
        /// </summary>
        private bool _isFirstSetupPending;
        /// <summary>
        /// Longest wait in milliseconds for the reply to a command, so a silent reader makes the
        /// command fail instead of waiting for ever.
        /// </summary>
        private const int ReplyTimeout = 2000;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Reader() 
        {
            // storagePath and the settings file name both come from ProcessMemoryHelper. The queue
            // and lock are created before OpenPort because the data handler and the setup waits
            // use them at once.
            storagePath = ProcessMemoryHelper.ReadDecryptedText(476);
            _settingsFile = new SettingsFile(storagePath + ProcessMemoryHelper.ReadDecryptedText(518));
            _receptionTimes = new SortedList<string, DateTime>();
            _output = new Queue<TypedPayload>();
            _lock = new object();
            _verifyCommunicationRunning = false;
            _isFirstSetupPending = true;
            _status = SessionState.NotDefined;
            bool connected;
            try
            {
                connected = OpenPort();
            }
            catch
            {
                // A failed setup closes the port, since no instance is left to dispose it.
                Dispose();
                throw;
            }
            // A failed open is raised as an exception, so a Reader is never constructed without a
            // working port.
            if (!connected)
            {
                throw new Exception(ProcessMemoryHelper.ReadDecryptedText(542));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Reader(string dllPath) 
        {
            storagePath = ProcessMemoryHelper.ReadDecryptedText(630);
            // The helper value is replaced at once, so both the settings file and the saved tag
            // files sit under dllPath.
            storagePath = dllPath;
            _settingsFile = new SettingsFile(dllPath + ProcessMemoryHelper.ReadDecryptedText(672));
            _receptionTimes = new SortedList<string, DateTime>();
            _output = new Queue<TypedPayload>();
            _lock = new object();
            _verifyCommunicationRunning = false;
            _isFirstSetupPending = true;
            _status = SessionState.NotDefined;
            bool connected;
            try
            {
                connected = OpenPort();
            }
            catch
            {
                // A failed setup closes the port, since no instance is left to dispose it.
                Dispose();
                throw;
            }
            if (!connected)
            {
                throw new Exception(ProcessMemoryHelper.ReadDecryptedText(696));
            }
        }

        /// <summary>
        /// Tries to open the port, configure it and start the demodulator
        /// </summary>
        /// <returns>true if port is verified</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool OpenPort()
        {
            // The port name is read from the settings file. A false result here means either the
            // port could not be opened or an already open port gave no valid firmware reply.
            var isFound = OpenSerialPort(_settingsFile.GetPortName());

            if (!isFound)
                return false;

            // DataReceived fires once at least four bytes are buffered, and the handler then
            // consumes whole frames.
            _serialPort.ReceivedBytesThreshold = 4;
            // A port kept from an earlier call has the handler already, so it is removed first.
            _serialPort.DataReceived -= HandleSerialPortReceivingData;
            _serialPort.DataReceived += HandleSerialPortReceivingData;

            //this section execute only once in api lifetime
            if (_isFirstSetupPending)
            {
                // The steps run in a fixed order: stop any verify cycle, then set channel and
                // antenna, then program the demodulator. Each one blocks until its own reply is
                // dequeued, so commands never overlap on the line.
                ExitVerifyProtocol();
                SetChannelAndAntenna();
                ResetDemodulator();
                // The flag is cleared only after all three steps succeed. If any of them throws,
                // it stays true and the next OpenPort repeats the setup.
                _isFirstSetupPending = false;
            }

            return true;
        }

        /// <summary>
        /// Tries to close and clean port 
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClosePort()
        {
            // Each step has its own try block, so a failure to stop verify mode or to close the
            // port still lets the port be disposed and set to null.
            try
            {
                ExitVerifyProtocol();
            }
            catch { }

            try
            {
                _serialPort.Close();
            }
            catch { }

            try
            {
                _serialPort.Dispose();
                _serialPort = null;
            }
            catch { }
        }

        /// <summary>
        /// Open serial port
        /// </summary>
        /// <param name="portName"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool OpenSerialPort(string portName)
        {
            try
            {
                // A new port uses 38400 baud, no parity, 8 data bits and one stop bit. An existing
                // port is not reopened; it counts as found only if the reader answers a firmware
                // query.
                if (_serialPort == null)
                {
                    _serialPort = new SerialPort(portName, 38400, Parity.None, 8, StopBits.One);
                    _serialPort.Open();
                }
                else
                {
                    return TryFirmwareVersion();
                }
                return true;
            }
            catch
            {
                // On any failure the half-built port is disposed and set to null, so the next call
                // builds a new one instead of probing a broken instance.
                if (_serialPort != null)
                {
                    try
                    {
                        _serialPort.Dispose();
                    }
                    catch
                    {

                    }
                    finally
                    {
                        _serialPort = null;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Setting channels and antenna type before sending verify command
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetChannelAndAntenna()
        {
            // Frames follow one layout: a three-byte header, the 0x01 address marker, a two-byte
            // command, the 0x02 length marker, a length byte, then 0x03 and the data when there is
            // data, an 0x04 end byte and a checksum.
            byte[] channelCommand =
            {
                0x41, 0x41, 0x45,                   //header
                0x01,                               //reader address                  
                0x03, 0x04,                         //command
                0x02,                               //length marker
                0x02,                               //data length
                0x03,                               //data marker
                0x00, 0x00,                         //data, second byte is the antenna setting
                0x04,                               //end command   
                0x00                                //checksum
            };

            // The settings value fills the second data byte. The cast keeps only its low 8 bits.
            channelCommand[10] = (byte)_settingsFile.GetAntennaSetting();

            // The checksum is the XOR of every byte except the last one. For the firmware query it
            // works out as 0x41^0x41^0x45^0x01^0x02^0x01^0x02^0x00^0x04 = 0x41.
            byte checksum = channelCommand[0];
            for (var x = 1; x < channelCommand.Length - 1; x++)
            {
                checksum ^= channelCommand[x];
            }
            channelCommand[channelCommand.Length - 1] = checksum;
            _serialPort.Write(channelCommand, 0, channelCommand.Length);

            bool ended = false;
            // Polls every 50 ms until the queue head is a ChannelSetting reply. Success and
            // FrequencyLimitFault both count as success, the listed faults throw, and any other
            // status keeps the loop waiting until ReplyTimeout has passed.
            var deadline = DateTime.UtcNow.AddMilliseconds(ReplyTimeout);
            while (ended == false)
            {
                Thread.Sleep(50);
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException();
                lock (_lock)
                {
                    if (_output.Count < 1) continue;

                    if (_output.Peek().Kind != Codes.ResponseCode.ChannelSetting)
                        continue;

                    else
                    {
                        var received = _output.Dequeue();
                        switch ((StatusCode)received.Data[1])
                        {
                            case StatusCode.Success:
                            case StatusCode.FrequencyLimitFault:
                                return;
                            case StatusCode.ChecksumFault:
                            case StatusCode.LengthFault:
                            case StatusCode.InvalidParameter:
                                throw new Exception(ProcessMemoryHelper.ReadDecryptedText(784));
                            case StatusCode.FlashParameterError:
                            case StatusCode.InvalidAntennaPort:
                                throw new Exception(ProcessMemoryHelper.ReadDecryptedText(874));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This function returns the firmware version
        /// </summary>
        /// <returns></returns>
        // function that allows to understand the reader's firwmare version
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int GetFirmwareVersion()
        {
            // The -1 is never returned, because the loop exits only by setting ended or by
            // throwing.
            int firmwareVersion = -1;
            byte[] firmwareCommand =
            {
                0x41, 0x41, 0x45,                   //header
                0x01,                               //reader address                  
                0x02, 0x01,                         //command
                0x02,                               //length marker
                0x00,                               //data length
                0x04,                               //end command   
                0x00                                //checksum
            };

            byte checksum = firmwareCommand[0];
            for (var x = 1; x < firmwareCommand.Length - 1; x++)
            {
                checksum ^= firmwareCommand[x];
            }
            firmwareCommand[firmwareCommand.Length - 1] = checksum;
            _serialPort.Write(firmwareCommand, 0, firmwareCommand.Length);

            var deadline = DateTime.UtcNow.AddMilliseconds(ReplyTimeout);
            bool ended = false;
            while (ended == false)
            {
                Thread.Sleep(50);
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException();
                lock (_lock)
                {
                    if (_output.Count < 1) continue;

                    if (_output.Peek().Kind != Codes.ResponseCode.FirmwareVersion)
                        continue;

                    else
                    {
                        var received = _output.Dequeue();
                        switch ((StatusCode)received.Data[1])
                        {
                            case StatusCode.Success:
                            case StatusCode.FrequencyLimitFault:
                                // The version is the fifth payload byte, since Data[0] holds the
                                // data marker and Data[1] holds the status.
                                firmwareVersion = received.Data[5];
                                ended = true;
                                break;
                            case StatusCode.ChecksumFault:
                            case StatusCode.LengthFault:
                            case StatusCode.InvalidParameter:
                                throw new Exception(ProcessMemoryHelper.ReadDecryptedText(960));
                            case StatusCode.FlashParameterError:
                            case StatusCode.InvalidAntennaPort:
                                throw new Exception(ProcessMemoryHelper.ReadDecryptedText(1050));
                        }
                    }
                }
            }
            return firmwareVersion;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleSerialPortReceivingData(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads frames one after another until the driver buffer is empty, so several frames
            // that arrive in one burst are handled in a single event.
            while (_serialPort.BytesToRead > 0)
            {
                HandleResponse();
            }
        }

        /// <summary>
        /// Handle serial input data protocol response
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleResponse()
        {
            //short header
            var header = new byte[3];
            // Read can return fewer bytes than a frame part holds when the frame arrives in pieces,
            // so each part is read through ReadFully, which waits for the rest.
            var byteOut = ReadFully(header, 0, 3);
            if (byteOut != 3)
            {
                throw new Exception();
            }
            //received address command
            var recAddress = new byte[3];

            // ReadByte returns the byte value here, and it must be the 0x01 marker that comes
            // before the two code bytes.
            byteOut = _serialPort.ReadByte();
            if (byteOut != 1)
                throw new Exception();
            recAddress[0] = (byte)byteOut;

            byteOut = ReadFully(recAddress, 1, 2);
            if (byteOut != 2)
                throw new Exception();

            // The two code bytes form a big-endian value. For example, 0x02 followed by 0x01 gives
            // 0x0201.
            var responseCode = (Codes.ResponseCode)((recAddress[1] << 8) + recAddress[2]);

            var recLength = new byte[2];

            // The next byte must be the 0x02 length marker.
            byteOut = _serialPort.ReadByte();
            if (byteOut != 2)
            {
                throw new Exception();
            }
            recLength[0] = (byte)byteOut;

            // The buffer holds length+1 bytes so that index 0 takes the 0x03 marker and the
            // payload sits at indexes 1..length. This is why the wait loops read the status at
            // Data[1]. When the length is 0, the buffer stays a single zero byte.
            var length = _serialPort.ReadByte();
            recLength[1] = (byte)length;

            var buffer = new byte[length + 1];



            if (length > 0)
            {
                //sinc frame -> 03H
                byteOut = _serialPort.ReadByte();
                if (byteOut != 3)
                {
                    throw new Exception();
                }

                buffer[0] = (byte)byteOut;

                //fill the payload buffer from 01 to length
                byteOut = ReadFully(buffer, 1, length);
                if (byteOut != length)
                    throw new Exception();
            }

            // The two trailing bytes are read to finish the frame and are only added to the text,
            // never checked.
            var crcRead = new byte[2];

            if (ReadFully(crcRead, 0, 2) != 2)
            {
                throw new Exception();
            }

            // Every byte of the frame is appended in frame order, each one formatted with a format
            // text from ProcessMemoryHelper.
            var data = new StringBuilder();

            Array.ForEach(header, (k) => data.AppendFormat(ProcessMemoryHelper.ReadDecryptedText(2792), k));
            Array.ForEach(recAddress, (k) => data.AppendFormat(ProcessMemoryHelper.ReadDecryptedText(2808), k));
            Array.ForEach(recLength, (k) => data.AppendFormat(ProcessMemoryHelper.ReadDecryptedText(2824), k));
            Array.ForEach(buffer, (k) => data.AppendFormat(ProcessMemoryHelper.ReadDecryptedText(2840), k));
            Array.ForEach(crcRead, (k) => data.AppendFormat(ProcessMemoryHelper.ReadDecryptedText(2856), k));
            
           
            string frameText = data.ToString();

            if (responseCode == Codes.ResponseCode.TagIdentification)
            {
                // The 24 characters starting at offset 22 of that text form the tag key. This is
                // the same length that Confirm accepts.
                var item = frameText.Substring(22, 24);
                // A tag is reported only once per session. Its key stays in _receptionTimes until
                // the next EnterVerifyProtocol, Cancel or Confirm, which clear it on the caller's
                // thread, so it is used under _lock.
                lock (_lock)
                {
                    if (!_receptionTimes.ContainsKey(item))
                    {
                        var readTime = DateTime.Now;
                        var readItem = new Item(item, new TagIdentity(item).ProductCode(), DateTime.UtcNow);
                        // Only tags that yield a product code are stored and reported. A tag without
                        // one is not stored, so each later read of it is checked again.
                        if (readItem.SKU != null)
                        {
                            _receptionTimes.Add(item, readTime);
                            if (TagRead != null)
                            {
                                // The event is raised on the thread pool so that handlers do not hold
                                // up serial reading. Handlers can therefore run at the same time as
                                // each other and in any order.
                                ThreadPool.QueueUserWorkItem((parms) => TagRead(this, readItem));
                            }
                        }
                    }
                }
            }
            else
            {
                // Every non-tag reply is queued for whichever wait loop is polling. Tag frames
                // never enter the queue.
                lock (_lock)
                {
                    _output.Enqueue(new TypedPayload { Kind = responseCode, Data = buffer });
                }
            }
        }

        /// <summary>
        /// Reads count bytes from the port, as many reads as it takes
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFully(byte[] buffer, int offset, int count)
        {
            var read = 0;
            while (read < count)
            {
                read += _serialPort.Read(buffer, offset + read, count - read);
            }
            return read;
        }

        /// <summary>
        /// Waits for the next response and stores the new mode
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WaitDataReceptionType(ReadMode mode)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(ReplyTimeout);
            bool ended = false;
            while (ended == false)
            {
                Thread.Sleep(50);
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException();
                lock (_lock)
                {
                    if (_output.Count < 1) continue;

                    // The head reply is taken whatever its kind. _mode is stored before the status
                    // is checked, so it changes even when the reply carries a fault.
                    var data = _output.Dequeue();
                    _mode = mode;
                    switch ((StatusCode)data.Data[1])
                    {
                        case StatusCode.Success:
                        case StatusCode.FrequencyLimitFault:
                            return;
                        case StatusCode.ChecksumFault:
                        case StatusCode.LengthFault:
                        case StatusCode.InvalidParameter:
                            throw new Exception();
                        case StatusCode.FlashParameterError:
                        case StatusCode.InvalidAntennaPort:
                            throw new Exception();
                    }
                }
            }

        }

        /// <summary>
        /// Waits for the verify command response and stores the new mode
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WaitVerifyProtocolResponse(ReadMode mode)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(ReplyTimeout);
            bool ended = false;
            while (ended == false)
            {
                Thread.Sleep(50);
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException();
                lock (_lock)
                {
                    if (_output.Count < 1) continue;

                    // Waits until the queue head is a VerifyProtocol reply. Success and
                    // FrequencyLimitFault return, and the listed faults throw after the mode has
                    // already been stored.
                    if (_output.Peek().Kind != Codes.ResponseCode.VerifyProtocol)
                        continue;

                    var data = _output.Dequeue();
                    _mode = mode;
                    switch ((StatusCode)data.Data[1])
                    {
                        case StatusCode.Success:
                        case StatusCode.FrequencyLimitFault:
                            return;
                        case StatusCode.ChecksumFault:
                        case StatusCode.LengthFault:
                        case StatusCode.InvalidParameter:
                            throw new Exception();
                        case StatusCode.FlashParameterError:
                        case StatusCode.InvalidAntennaPort:
                            throw new Exception();
                    }
                }
            }
        }

        /// <summary>
        /// Terminating verify cycle
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExitVerifyProtocol()
        {
            if (_verifyCommunicationRunning == true)
            {
                // The flag is cleared before the command is written. If the write or the wait
                // throws, the instance is still treated as out of verify mode.
                _verifyCommunicationRunning = false;
                byte[] exitVerifyCommand =
                {
                    0x41, 0x41, 0x45,                   //header
                    0x01,                               //reader address
                    0x50, 0x02,                         //command
                    0x02,                               //length marker
                    0x01,                               //data length
                    0x03,                               //data marker
                    0x00,                               //stop verify
                    0x04,                               //end command   
                    0x00                                //checksum
                };
                byte checksum = exitVerifyCommand[0];
                for (var x = 1; x < exitVerifyCommand.Length - 1; x++)
                {
                    checksum ^= exitVerifyCommand[x];
                }
                exitVerifyCommand[exitVerifyCommand.Length - 1] = checksum;
                _serialPort.Write(exitVerifyCommand, 0, exitVerifyCommand.Length);

                // Blocks until the next queued reply, at most ReplyTimeout, and then stores Idle as
                // the mode.
                WaitDataReceptionType(ReadMode.Idle);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnterVerifyProtocol()
        {
            // Entering clears both the seen-tag list and any stale replies, so tags from an
            // earlier session are reported again.
            if (_verifyCommunicationRunning == false)
            {
                _verifyCommunicationRunning = true;
                lock (_lock)
                {
                    _receptionTimes.Clear();
                    _output.Clear();
                }
                // The start command is sent only from Idle. In any other mode the flag is still
                // set to true, but nothing is written to the reader.
                if (_mode == ReadMode.Idle)
                {
                    byte[] enterVerifyCommand =
                    {
                        0x41, 0x41, 0x45,                   //header
                        0x01,                               //reader address
                        0x50, 0x02,                         //command
                        0x02,                               //length marker
                        0x01,                               //data length
                        0x03,                               //data marker
                        0x01,                               //start verify
                        0x04,                               //end command   
                        0x00                                //checksum
                        
                    };
                    byte checksum = enterVerifyCommand[0];
                    for (var x = 1; x < enterVerifyCommand.Length - 1; x++)
                    {
                        checksum ^= enterVerifyCommand[x];
                    }
                    enterVerifyCommand[enterVerifyCommand.Length - 1] = checksum;
                    _serialPort.Write(enterVerifyCommand, 0, enterVerifyCommand.Length);
                    WaitVerifyProtocolResponse(ReadMode.Verifying);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            try
            {
                // ClosePort also tries to stop verify mode first. The port field ends up null in
                // every case, so the next OpenPort builds a new port.
                ClosePort();
            }
            catch
            {
                _serialPort = null;
            }
            _serialPort = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryFirmwareVersion()
        {
            try
            {
                // Used as a liveness probe. Any failure becomes false, including the exception
                // thrown when the port is null after Dispose.
                GetFirmwareVersion();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartSale()
        {
            // This check sits outside the try block, so calling it during an active session throws
            // instead of returning false.
            if (_status != SessionState.NotDefined)
            {
                throw new InvalidOperationException(ProcessMemoryHelper.ReadDecryptedText(1136));
            }
            try
            {
                // After one failed open, the port is disposed and opened once more from scratch.
                // The status changes only after verify mode is entered without an exception.
                bool success = OpenPort();
                if (!success)
                {
                    Dispose();
                    success = OpenPort();
                    if (!success)
                    {
                        return false;
                    }
                }
                EnterVerifyProtocol();

                _status = SessionState.Sale;

                return true;
            }
            catch (Exception)
            {
                
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartReturn()
        {
            // Same flow as StartSale, except that the session is marked Return.
            if (_status != SessionState.NotDefined)
            {
                throw new InvalidOperationException(ProcessMemoryHelper.ReadDecryptedText(1222));
            }
            try
            {
                bool success = OpenPort();
                if (!success)
                {
                    Dispose();
                    success = OpenPort();
                    if (!success)
                    {
                        return false;
                    }
                }
                EnterVerifyProtocol();

                _status = SessionState.Return;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Cancel()
        {
            try
            {
                // If the reader answers, verify mode is stopped and the session data is discarded.
                // Otherwise the port is reopened with one retry, and verify mode is not stopped on
                // that path.
                if (TryFirmwareVersion())
                {
                    ExitVerifyProtocol();
                    lock (_lock)
                    {
                        _receptionTimes.Clear();
                        _output.Clear();
                    }
                }
                else
                {
                    var success = OpenPort();
                    if (!success)
                    {
                        Dispose();
                        success = OpenPort();
                        if (!success)
                        {
                            return false;
                        }
                    }
                }

                // Either successful path ends the session whatever state it was in before, so
                // Cancel can be called at any time.
                _status = SessionState.NotDefined;
                return true;
            }
            catch (Exception)
            {
                
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Confirm(string tags)
        {
            try
            {
                if (TryFirmwareVersion())
                {
                    ExitVerifyProtocol();
                    // Entries are separated by ';'. Only entries of exactly 24 characters are
                    // kept, and duplicates are kept once. For example, "A;B;A" with A and B of 24
                    // characters each gives two entries, and a shorter piece is dropped. A null
                    // list throws here and makes the result false.
                    var epcs = tags.Split(';');
                    SortedList<string, DateTime> validEPCsList = new SortedList<string, DateTime>();
                    foreach (string epc in epcs)
                    {
                        if (epc.Length == 24 && !validEPCsList.ContainsKey(epc))
                        {
                            validEPCsList.Add(epc, DateTime.UtcNow);
                        }
                    }
                    if (validEPCsList.Count > 0)
                    {
                        // Nothing is written when no entry passes the filter.
                        SaveFile(validEPCsList);
                    }

                    lock (_lock)
                    {
                        _receptionTimes.Clear();
                        _output.Clear();
                    }
                }
                else
                {
                    // If the reader does not answer, no file is written, and the result only
                    // reports whether the port could be reopened.
                    var success = OpenPort();
                    if (!success)
                    {
                        Dispose();
                        success = OpenPort();
                        if (!success)
                        {
                            return false;
                        }
                    }
                }

                _status = SessionState.NotDefined;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetDemodulator()
        {
            int[] antennas = _settingsFile.GetCodes();

            // With fewer than two codes, no demodulator command is sent and no reply is awaited.
            if (antennas.Length < 2)
            {
                return;
            }

            var command = new byte[]{
                0x41, 0x41, 0x45,                   //header
                0x01,                               //reader address                  
                0x03, 0x05,                         //command
                0x02,                               //length marker
                (byte) (2 + 3 * antennas.Length),   //data length
                0x03,                               //data marker
                0x01,
                (byte) antennas.Length              //antenna count
            };

            var startindex = command.Length;
            // Room is added for three bytes per code plus the end byte and checksum. For example,
            // with 2 codes the array grows from 11 to 19 bytes, the codes take indexes 11..16,
            // 0x04 goes at 17 and the checksum at 18.
            Array.Resize<byte>(ref command, command.Length + antennas.Length * 3 + 2);


            foreach (var antenna in antennas)
            {
                // Each code is sent as its low 24 bits, most significant byte first. For example,
                // 0x0A0B0C gives 0x0A, 0x0B, 0x0C.
                command[startindex++] = (byte)((antenna >> 16) & 0xff);
                command[startindex++] = (byte)((antenna >> 8) & 0xff);
                command[startindex++] = (byte)((antenna) & 0xff);
            }
            command[startindex++] = 0x04;

            // After the loop above, startindex points at the last byte, so the XOR covers every
            // byte before the checksum slot.
            var checksum = command[0];
            for (var x = 1; x < startindex; x++)
            {
                checksum ^= command[x];
            }
            command[startindex] = checksum;

            _serialPort.Write(command, 0, command.Length);

            var deadline = DateTime.UtcNow.AddMilliseconds(ReplyTimeout);
            var ended = false;
            while (ended == false)
            {
                Thread.Sleep(50);
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException();
                lock (_lock)
                {
                    if (_output.Count < 1) continue;

                    if (_output.Peek().Kind != Codes.ResponseCode.DemodulatorSetting)
                        continue;
                    else
                    {
                        var received = _output.Dequeue();
                        switch ((StatusCode)received.Data[1])
                        {
                            case StatusCode.Success:
                            case StatusCode.FrequencyLimitFault:
                                return;
                            case StatusCode.ChecksumFault:
                            case StatusCode.LengthFault:
                            case StatusCode.InvalidParameter:
                                throw new Exception(ProcessMemoryHelper.ReadDecryptedText(1308));
                            case StatusCode.FlashParameterError:
                            case StatusCode.InvalidAntennaPort:
                                throw new Exception(ProcessMemoryHelper.ReadDecryptedText(1390));
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool SaveFile(SortedList<string, DateTime> tags)
        {
            // The file is named by the epoch value from the ToEpochTimeUtc extension. Every line
            // in the file carries that same value, and the per-tag times in the list are not
            // written.
            var epoch = DateTime.UtcNow.ToEpochTimeUtc();
            var path = Path.Combine(storagePath, epoch.ToString());
            StringBuilder data = new StringBuilder();
            foreach (KeyValuePair<string, DateTime> item in tags)
            {
                var fields = new string[] 
                { 
                    ProcessMemoryHelper.ReadDecryptedText(1468),
                    item.Key, 
                    ProcessMemoryHelper.ReadDecryptedText(1474),
                    epoch.ToString(), 
                    ProcessMemoryHelper.ReadDecryptedText(1480)
                };
                // Each line joins five fields with a separator text from ProcessMemoryHelper: a
                // fixed text, the tag, a fixed text, the epoch value and a final fixed text.
                data.AppendLine(String.Join(ProcessMemoryHelper.ReadDecryptedText(1486), fields));
            }
            // WriteAllText replaces any existing file at that path.
            File.WriteAllText(path, data.ToString());
            // The file takes its final name only after all its text is written. File.Move throws
            // if that name already exists, and Confirm then returns false.
            File.Move(path, path + ProcessMemoryHelper.ReadDecryptedText(1492));
            return true;
        }
    }
}
