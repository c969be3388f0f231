// Stand-in for the M2Mqtt library: a small MQTT 3.1.1 client over TCP with the members Tray.exe
// calls. Connect sends CONNECT and waits for CONNACK, Subscribe sends SUBSCRIBE, and a background
// thread reads the broker's packets, acknowledges QoS 1 PUBLISH packets and raises
// MqttMsgPublishReceived for each one; Disconnect sends DISCONNECT and closes the socket.
// No TLS and no keep-alive pings (Tray connects with 0).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        public bool IsConnected { get; private set; }

        private readonly string host;
        private readonly int port;
        private NetworkStream stream;
        private ushort messageId;

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert)
        {
            if (secure)
            {
                // M2Mqtt opens a TLS stream checked against caCert when secure is true; this stub
                // never uses caCert and rejects a secure connection outright.
                throw new NotSupportedException("This client has no TLS.");
            }
            host = brokerHostName;
            port = brokerPort;
        }

        /// <summary>Connects and returns the broker's CONNACK code; a refusal throws.</summary>
        public byte Connect(string clientId, string username, string password, bool cleanSession, ushort keepAlivePeriod)
        {
            stream = new TcpClient(host, port).GetStream();
            var body = new List<byte>(Text("MQTT")) { 4 };
            byte flags = (byte)((cleanSession ? 0x02 : 0) | (string.IsNullOrEmpty(username) ? 0 : 0x80) | (string.IsNullOrEmpty(password) ? 0 : 0x40));
            body.AddRange(new byte[] { flags, (byte)(keepAlivePeriod >> 8), (byte)keepAlivePeriod });
            body.AddRange(Text(clientId));
            if (!string.IsNullOrEmpty(username))
            {
                body.AddRange(Text(username));
            }
            if (!string.IsNullOrEmpty(password))
            {
                body.AddRange(Text(password));
            }
            Send(0x10, body);

            byte header;
            byte[] connack = Read(out header);
            // A refusal throws here after closing the socket, whereas M2Mqtt's Connect returns the
            // refusal code and leaves IsConnected false; so a code returned by this stub is always
            // 0.
            if (header != 0x20 || connack.Length < 2 || connack[1] != 0)
            {
                stream.Close();
                throw new IOException("The broker refused the connection (code " + (connack.Length < 2 ? -1 : connack[1]) + ").");
            }
            IsConnected = true;
            new Thread(ReadLoop) { IsBackground = true }.Start();
            return connack[1];
        }

        public void Disconnect()
        {
            Send(0xE0, new List<byte>());
            IsConnected = false;
            stream.Close();
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            ushort id = ++messageId;
            var body = new List<byte> { (byte)(id >> 8), (byte)id };
            for (int i = 0; i < topics.Length; i++)
            {
                body.AddRange(Text(topics[i]));
                body.Add(qosLevels[i]);
            }
            Send(0x82, body);
            return id;
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    byte header;
                    byte[] packet = Read(out header);
                    // Only PUBLISH packets are handled: SUBACK and every other packet is dropped,
                    // so nothing like M2Mqtt's MqttMsgSubscribed event is ever raised.
                    if (header >> 4 == 3)
                    {
                        Publish(header, packet);
                    }
                }
            }
            catch (IOException)
            {
                // The connection is closed.
            }
            catch (ObjectDisposedException)
            {
            }
            IsConnected = false;
        }

        private void Publish(byte header, byte[] packet)
        {
            int qos = (header >> 1) & 0x03;
            int topicLength = (packet[0] << 8) | packet[1];
            string topic = Encoding.UTF8.GetString(packet, 2, topicLength);
            int at = 2 + topicLength;
            if (qos > 0)
            {
                // A QoS 2 message gets no PUBREC and is raised at once, while M2Mqtt completes the
                // PUBREC, PUBREL and PUBCOMP exchange before raising the event.
                if (qos == 1)
                {
                    Send(0x40, new List<byte> { packet[at], packet[at + 1] });
                }
                at += 2;
            }
            byte[] message = new byte[packet.Length - at];
            Array.Copy(packet, at, message, 0, message.Length);
            if (MqttMsgPublishReceived != null)
            {
                MqttMsgPublishReceived(this, new MqttMsgPublishEventArgs(topic, message));
            }
        }

        private static byte[] Text(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            var field = new List<byte> { (byte)(bytes.Length >> 8), (byte)bytes.Length };
            field.AddRange(bytes);
            return field.ToArray();
        }

        private void Send(byte header, List<byte> body)
        {
            var packet = new List<byte> { header };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.Add((byte)(length > 0 ? digit | 0x80 : digit));
            }
            while (length > 0);
            packet.AddRange(body);
            lock (stream)
            {
                stream.Write(packet.ToArray(), 0, packet.Count);
            }
        }

        private byte[] Read(out byte header)
        {
            header = ReadByte();
            int length = 0;
            int multiplier = 1;
            byte digit;
            do
            {
                digit = ReadByte();
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            }
            while ((digit & 0x80) != 0);
            byte[] packet = new byte[length];
            for (int read = 0; read < length;)
            {
                int count = stream.Read(packet, read, length - read);
                if (count == 0)
                {
                    throw new IOException("The broker closed the connection.");
                }
                read += count;
            }
            return packet;
        }

        private byte ReadByte()
        {
            int value = stream.ReadByte();
            if (value < 0)
            {
                throw new IOException("The broker closed the connection.");
            }
            return (byte)value;
        }
    }
}
