/*
 * Sends command frames to a serial device at 115200 baud, 8 data bits, no parity and one stop bit,
 * and returns the reply as text. Each command method runs the same sequence on the one shared
 * SerialPort: StartComPort opens it by number, a pause follows, Write sends the frame, a
 * one-second pause follows, Read is called once into a fresh 70-byte buffer, and StopComPort
 * closes the port. The result is either the read exception's message or the whole buffer decoded
 * as ASCII. Most commands wrap ASCII text between 0x02 0xF0 0x03 and a closing 0x03. The payload
 * frames in writeData, sendOnlyNFCData, sendQR and displayEnglishOrRussian put a length before the
 * payload and repeat the start and type bytes before the closing 0x03.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace TestComWriter {
    public class ComPort {
        /// <summary>
        /// One instance is reused by every method. Each command opens it at its start and closes it
        /// at its end, so the port stays open only for a single exchange, and the settings below
        /// are applied again on every open.
        /// </summary>
        SerialPort sp = new SerialPort();

        // Старт работы с портом. Возвращает 1 - если порт открыт успешно, 0 - если были ошибки
        public long StartComPort(int ComPortNumber) {
            try {
                sp.BaudRate = 115200;
                sp.DataBits = 8;
                sp.Parity = Parity.None;
                sp.StopBits = StopBits.One;
                sp.ReadBufferSize = 4096;
                sp.WriteBufferSize = 4096;
                // Read throws TimeoutException if no byte arrives within 200 ms, and the Read
                // wrapper below returns that exception's message as the result.
                sp.ReadTimeout = 200;
                // The number is appended to the prefix, so 3 gives "COM3".
                sp.PortName = "COM" + ComPortNumber.ToString();

                // A port name that does not exist or is held by another program also throws here
                // and lands in the catch, returning 0.
                sp.Open();
            } catch {
                // Also returns 0 when the port is already open, since the buffer sizes and the
                // port name can't be set then; callers here ignore this result and go on to write.
                return 0;
            }

            return 1;
        }

        // Выключить работу с портом
        public void StopComPort() {
            // Leaves the port closed, so the next command's StartComPort can set the buffer sizes
            // and the port name again without throwing.
            sp.Close();
        }

        //записать данные
        public int Write(byte[] bytes, bool showMessage) {
            // Returns 0 on success and 1 on failure, the reverse of StartComPort's convention. The
            // command methods ignore this value and go on to read anyway.
            try {
                sp.Write(bytes, 0, bytes.Length);
                return 0;
            } catch {
                // Every call here passes true, so a failed write shows a modal box and blocks the
                // calling thread until the user dismisses it.
                if (showMessage)
                    MessageBox.Show("                      Ошибка отправки данных в дисплей.                \n               Проверьте подключение дисплея, настройки\n                                и перезапустите Утилиту.");
                return 1;
            }
        }

        //чтение данных
        public string Read(byte[] bytes) {
            // Fills the caller's buffer from index 0. The count of bytes actually read is
            // discarded, so a short reply leaves the rest of the buffer unchanged. For the fresh
            // buffers used here those bytes stay zero and decode as NUL characters.
            try {
                sp.Read(bytes, 0, bytes.Length);
                return "";
            } catch (Exception e) {
                // The result is "" only on success. Otherwise it is the message text, such as the
                // timeout message when nothing arrives within 200 ms, or the not-open message when
                // StartComPort failed.
                return e.Message;
            }
        }

        public string firmwareVersionDisplay(int comPort){ //Прошивка дисплея
            String tmp = "";
            // The result of StartComPort is not checked. If opening fails, Write shows its message
            // box and Read returns the exception text instead of decoded bytes.
            StartComPort(comPort);
            // The port is open during this pause, but nothing is sent until it ends.
            Thread.Sleep(1000);
            byte[] bytes_sent = new byte[11] {0x02, 0xF0, 0x03, 48, 68, 49, 51, 48, 50, 63, 0x03}; // 0D1302?
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);

            // Read is made only after this pause and only once. Bytes that arrive after that
            // single call are not collected before the port closes.
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            //Для терминальных целей
            if (tmp == "")
                tmp = Encoding.ASCII.GetString(bytes_read);
            // The port is closed before returning, so every public command is self-contained and
            // needs no separate open or close call by the caller.
            StopComPort();
            return tmp;
        }

        public string setDefaultFactorySN(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(1000);
            // This frame carries a '.' before the closing 0x03, the same terminator that setSN
            // builds by hand.
            byte[] bytes_sent = new byte[11] {0x02, 0xF0, 0x03, 83, 78, 120, 120, 120, 120, 46, 0x03}; // SNxxxx.
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);

            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            //Для терминальных целей
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string setSN(int comPort, string serialNumber) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(1000);
            // The array is 5 header bytes, plus the number, plus '.', plus 0x03. For example,
            // "1234" gives 11 bytes: 02 F0 03 'S' 'N' '1' '2' '3' '4' '.' 03.
            byte[] bytes_sent = new byte[7 + serialNumber.Length]; // SN<номер>.
            bytes_sent[0] = 0x02;
            bytes_sent[1] = 0xF0;
            bytes_sent[2] = 0x03;
            bytes_sent[3] = 83;
            bytes_sent[4] = 78;

            // ASCII encoding gives one byte per character and turns non-ASCII characters into '?'.
            // The byte count therefore equals serialNumber.Length and exactly fills the gap up to
            // the last two slots.
            byte[] snToBeSent = Encoding.ASCII.GetBytes(serialNumber);
            Array.Copy(snToBeSent, 0, bytes_sent, 5, snToBeSent.Length);

            // The two trailing slots are written after the copy. With an empty serial number they
            // are indexes 5 and 6, straight after "SN".
            bytes_sent[bytes_sent.Length - 2] = 0x2E;
            bytes_sent[bytes_sent.Length - 1] = 0x03;
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);

            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            //Для терминальных целей
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string getFactorySN(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(1000);
            byte[] bytes_sent = new byte[10] {0x02, 0xF0, 0x03, 48, 57, 49, 56, 51, 52, 0x03}; // 091834
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);

            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            //Для терминальных целей
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string BtON(int comPort) {
            StartComPort(comPort);
            Thread.Sleep(1000);
            // This frame has the same 0xF0 wrapping as the others, with four command characters
            // between the header and the closing 0x03.
            byte[] bytes_sent = new byte[8] { 0x02, 0xF0, 0x03, 66, 84, 79, 78, 0x03}; // BTON hex = 42544f4e
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);

            Thread.Sleep(1000);
            string tmp = Read(bytes_read);
            //Для терминальных целей
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string BtOFF(int comPort) {
            StartComPort(comPort);
            Thread.Sleep(1000);
            byte[] bytes_sent = new byte[9] { 0x02, 0xF0, 0x03, 66, 84, 79, 70, 0x46, 0x03}; // BTOFF hex = 42544f4646
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);

            Thread.Sleep(1000);
            string tmp = Read(bytes_read);
            //Для терминальных целей
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string writeData(int comPort, string data) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(1000);
            // The array is 4 header bytes, plus the payload, plus 3 closing bytes. For example,
            // "Hi" gives 9 bytes: 02 F2 02 03 'H' 'i' 02 F2 03.
            byte[] bytes_sent = new byte[7 + data.Length];
            bytes_sent[0] = 0x02; // start
            bytes_sent[1] = 0xF2;
            bytes_sent[2] = 0x02; // описатель тегов - добавление текста в выбранные пользователем зоны
            byte[] bytes_data = Encoding.ASCII.GetBytes(data);
            // One byte holds the payload length plus one, and the cast keeps only the low 8 bits.
            // So 2 payload bytes give 0x03, while 255 payload bytes give 256, which becomes 0x00.
            bytes_sent[3] = (byte)(bytes_data.Length + 1); // длина сообщения с учётом описателя тегов
            // A modal box shows the computed length byte before anything is sent, so this call
            // waits for the user to dismiss it.
            MessageBox.Show(bytes_sent[3].ToString());
            Array.Copy(bytes_data, 0, bytes_sent, 4, bytes_data.Length);
            // The closing bytes are written at positions taken from the end of the array. They
            // land right after the payload only because its byte count equals data.Length.
            bytes_sent[bytes_sent.Length - 3] = 0x02; // стоп
            bytes_sent[bytes_sent.Length - 2] = 0xF2; // стоп
            bytes_sent[bytes_sent.Length - 1] = 0x03; // стоп

            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);

            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            //Для терминальных целей
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string displayOk(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            // These mode commands wait 200 ms after opening instead of 1 s. The wait between the
            // write and the read is still 1 s.
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[11] {0x02, 0xF0, 0x03, 99, 111, 114, 114 ,101, 99, 116, 0x03}; // correct
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string displayCancel(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[11] { 0x02, 0xF0, 0x03, 109, 105, 115, 116, 97, 107, 101, 0x03}; // mistake
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string clearDisplay(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[7] { 0x02, 0xF0, 0x03, 67, 76, 83, 0x03}; // CLS
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string displayWriteMode(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[13] { 0x02, 0xF0, 0x03, 66, 84, 68, 73, 83, 80, 76, 65, 89, 0x03}; // BTDISPLAY
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string commandWriteMode(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[13] {0x02, 0xF0, 0x03, 66, 84, 67, 79, 77, 77, 65, 78, 68, 0x03}; // BTCOMMAND
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }


        public string nfcAnalogEnabled(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[13] { 0x02, 0xF0, 0x03, 78, 70, 67, 67, 65, 82, 68, 79, 78, 0x03}; // NFCCARDON
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }


        public string nfcAnalogDisabled(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            // This frame is one byte longer than NFCCARDON because it carries one more command
            // character. The array size must match the initializer count, or the code does not
            // compile.
            byte[] bytes_sent = new byte[14] {0x02, 0xF0, 0x03, 78, 70, 67, 67, 65, 82, 68, 79, 70, 70, 0x03}; // NFCCARDOFF
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string nfcWebTagEnabled(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[12] {0x02, 0xF0, 0x03, 78, 70, 67, 87, 69, 66, 79, 78, 0x03}; // NFCWEBON
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string nfcWebTagDisabled(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[13] {0x02, 0xF0, 0x03, 78, 70, 67, 87, 69, 66, 79, 70, 70, 0x03}; // NFCWEBOFF
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string displayEnglishOrRussian(int comPort, string data) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(1000);
            // The frame is fixed at 32 bytes: 3 header bytes, a two-byte length 0x0018 (24, high
            // byte first), 24 payload bytes and 3 closing bytes. If the payload is edited, the
            // length bytes and the array size must change with it.
            byte[] bytes_sent = new byte[32] {
                0x02, 0xF4, 0x02,
                0x00, 0x18,
                0x20, 0x90, 0xb4, 0xb2, 0xb2, 0xab, 0xa9, 0xaa, 0x20, 0x20, 0x4f, 0x4b, 0x20, 0x20,0x45, 0x6e, 0x67, 0x6c, 0x69, 0x73, 0x68, 0x20, 0x4f, 0x4b, 
                0x02, 0xF4, 0x03};
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string sendOnlyNFCData(int comPort, string data) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(1000);
            // The array is 5 header bytes (start, type, 0x02 and a two-byte length), plus the
            // payload, plus 3 closing bytes. For example, "ABC" gives 11 bytes with length bytes
            // 00 03.
            byte[] bytes_sent = new byte[8 + data.Length];
            byte[] bytes_read = new byte[70];
            bytes_sent[0] = 0x02;
            bytes_sent[1] = 0xF3;
            bytes_sent[2] = 0x02;
            byte[] bytes_data = Encoding.ASCII.GetBytes(data);
            // Two-byte payload length, high byte first, as in sendQR.
            bytes_sent[3] = (byte)(bytes_data.Length >> 8);
            bytes_sent[4] = (byte)bytes_data.Length;
            // The copy starts at index 5, after the two length bytes. Here both the header and the
            // closing bytes use 0xF3 as the type byte.
            Array.Copy(bytes_data, 0, bytes_sent, 5, bytes_data.Length);
            bytes_sent[bytes_sent.Length - 3] = 0x02; // stop
            bytes_sent[bytes_sent.Length - 2] = 0xF3; // stop
            bytes_sent[bytes_sent.Length - 1] = 0x03; // stop
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string openTheBeep(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            // The BEEPON and BEEPOFF frames differ only in their command text and their array
            // length.
            byte[] bytes_sent = new byte[10] { 0x02, 0xF0, 0x03, 66, 69, 69, 80, 79, 78, 0x03}; // BEEPON
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string closeTheBeep(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[11] { 0x02, 0xF0, 0x03, 66, 69, 69, 80, 79, 70, 70, 0x03}; // BEEPOFF
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if (tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string amountDisabled(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            // The AMOUNTON and AMOUNTOFF frames follow the same 0xF0 wrapping. Only the sizes 12
            // and 13 and the command characters differ.
            byte[] bytes_sent = new byte[13] {0x02, 0xF0, 0x03, 65, 77, 79, 85, 78, 84, 79, 70, 70, 0x03}; // AMOUNTOFF
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string amountEnabled(int comPort) {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] bytes_sent = new byte[12] {0x02, 0xF0, 0x03, 65, 77, 79, 85, 78, 84, 79, 78, 0x03}; // AMOUNTON
            byte[] bytes_read = new byte[70];
            Write(bytes_sent, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            if(tmp == "")
                tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }

        public string sendQR(int comPort, string command)
        {
            String tmp = "";
            StartComPort(comPort);
            Thread.Sleep(200);
            byte[] byte_data = Encoding.ASCII.GetBytes(command); //command
            // This uses the same layout as sendOnlyNFCData, but with type byte 0xF2. writeData
            // also uses 0xF2, but writes only one length byte there.
            byte[] fin_data_to_send = new byte[byte_data.Length + 8];
            byte[] bytes_read = new byte[70];


            fin_data_to_send[0] = 0x02;
            fin_data_to_send[1] = 0xF2;
            fin_data_to_send[2] = 0x02;
            // High byte of the payload length, 0x00 below 256 bytes.
            fin_data_to_send[3] = (byte)(byte_data.Length >> 8);//0x00 (value < 255 symbols)
            // Low byte of the payload length, e.g. a 22-byte QR string gives 0x16.
            fin_data_to_send[4] = (byte)(byte_data.Length & 0xFF);//0x16(length qr data(length command)
            // The payload is copied to index 5, after the two length bytes. The stop bytes are
            // then placed from the array's end, which lands them right after the payload.
            Array.Copy(byte_data, 0, fin_data_to_send, 5, byte_data.Length);
            fin_data_to_send[fin_data_to_send.Length - 3] = 0x02; // stop
            fin_data_to_send[fin_data_to_send.Length - 2] = 0xF2; // stop
            fin_data_to_send[fin_data_to_send.Length - 1] = 0x03; // stop
            Write(fin_data_to_send, true);
            Thread.Sleep(1000);
            tmp = Read(bytes_read);
            // As in the other commands, the full 70-byte buffer is decoded. A short reply leaves
            // trailing NUL characters in the returned string.
            if (tmp == "") tmp = System.Text.Encoding.ASCII.GetString(bytes_read);
            StopComPort();
            return tmp;
        }


    }
}
