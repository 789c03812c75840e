/*
 * Replacement for the RiptideNetworking library's Message (v1 API): fields are read back in the
 * order written. A datagram starts with its kind; a game message then carries its ushort id.
 */
using System;
using System.IO;
using UnityEngine;

namespace RiptideNetworking
{
    public enum MessageSendMode : byte { unreliable, reliable }

    internal enum Kind : byte { Connect, Welcome, Data, Heartbeat, Disconnect, ClientLeft }

    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandlerAttribute : Attribute
    {
        public ushort MessageId { get; }

        public MessageHandlerAttribute(ushort messageId) { MessageId = messageId; }
    }

    public class Message
    {
        readonly MemoryStream stream;
        readonly BinaryWriter writer;
        readonly BinaryReader reader;

        internal Message(byte[] received = null)
        {
            stream = received == null ? new MemoryStream() : new MemoryStream(received);
            writer = new BinaryWriter(stream);
            reader = new BinaryReader(stream);
        }

        internal static Message Create(Kind kind)
        {
            // Each message here is a new object with a growing stream; Riptide's messages come
            // from a pool, have a fixed maximum size and are released after sending.
            var message = new Message();
            message.writer.Write((byte)kind);
            return message;
        }

        // Both send modes go as one datagram, with no resend.
        public static Message Create(MessageSendMode sendMode, ushort id) => Create(Kind.Data).AddUShort(id);
        public static Message Create(MessageSendMode sendMode, Enum id) => Create(sendMode, Convert.ToUInt16(id));

        internal byte[] ToArray() => stream.ToArray();

        public Message AddUShort(ushort value) { writer.Write(value); return this; }
        public Message AddString(string value) { writer.Write(value); return this; }
        public Message AddBool(bool value) { writer.Write(value); return this; }
        public Message AddFloat(float value) { writer.Write(value); return this; }
        public Message AddVector3(Vector3 value) => AddFloat(value.x).AddFloat(value.y).AddFloat(value.z);
        public Message AddQuaternion(Quaternion value) => AddFloat(value.x).AddFloat(value.y).AddFloat(value.z).AddFloat(value.w);

        public Message AddFloats(float[] array, bool includeLength = true)
        {
            if (includeLength) AddUShort((ushort)array.Length);
            foreach (float value in array) AddFloat(value);
            return this;
        }

        public ushort GetUShort() => reader.ReadUInt16();
        public string GetString() => reader.ReadString();
        public bool GetBool() => reader.ReadBoolean();
        public float GetFloat() => reader.ReadSingle();
        public Vector3 GetVector3() => new Vector3(GetFloat(), GetFloat(), GetFloat());
        public Quaternion GetQuaternion() => new Quaternion(GetFloat(), GetFloat(), GetFloat(), GetFloat());
    }
}
