// Stand-in for the host's IPC library (not in the repository): message framing, dispatch to
// handlers by parameter type, replies, and a registry of channel factories by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Inventor.IPC.Utility;

namespace Autodesk.Inventor.IPC
{
    /// <summary>One direction of a connection: hands a message to the other side, returns the reply.</summary>
    public interface IMessageChannel
    {
        byte[] Transfer(byte[] message);
    }

    /// <summary>Marks a method of a CommTermEx subclass as the handler of the message of its name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandlerExAttribute : Attribute
    {
    }

    public delegate void MessageHandler(string messageName, BinaryReader input, BinaryWriter output);

    /// <summary>
    /// One end of a connection: dispatches the messages sent into InputMessageTransfer to its
    /// handlers and sends its own messages through the output channel.
    /// </summary>
    public class CommTermEx
    {
        private readonly IMessageChannel m_output;
        private readonly Dictionary<string, MessageHandler> m_handlers = new Dictionary<string, MessageHandler>();

        public CommTermEx(IMessageChannel outputTransfer)
        {
            m_output = outputTransfer;
            InputMessageTransfer = new InputChannel(this);
        }

        public IMessageChannel InputMessageTransfer { get; }

        /// <summary>Registers every [MessageHandlerEx] method of the subclass under its own name.</summary>
        protected void Register()
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MethodInfo method in GetType().GetMethods(flags))
            {
                if (method.GetCustomAttribute<MessageHandlerExAttribute>() == null) continue;
                ParameterInfo[] parameters = method.GetParameters();
                RegisterHandler(method.Name, (name, input, output) =>
                {
                    var args = new object[parameters.Length];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        Type type = parameters[i].ParameterType;
                        args[i] = type == typeof(BinaryWriter) ? output : input._Read(type);
                    }
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
                });
            }
        }

        protected void RegisterHandler(string messageName, MessageHandler handler)
        {
            m_handlers[messageName] = handler;
        }

        /// <summary>Sends a message through the output channel; returns a reader over the reply.</summary>
        protected BinaryReader _SendMessage(string messageName, params object[] args)
        {
            return m_output.Send(messageName, args);
        }

        private class InputChannel : IMessageChannel
        {
            private readonly CommTermEx m_term;

            public InputChannel(CommTermEx term)
            {
                m_term = term;
            }

            public byte[] Transfer(byte[] message)
            {
                var input = new BinaryReader(new MemoryStream(message));
                string name = input._ReadString();
                if (!m_term.m_handlers.TryGetValue(name, out MessageHandler handler))
                {
                    throw new InvalidOperationException($"No handler for message \"{name}\"");
                }
                var reply = new MemoryStream();
                var output = new BinaryWriter(reply);
                handler(name, input, output);
                output.Flush();
                return reply.ToArray();
            }
        }
    }

    /// <summary>Makes the channels of one named connection; registered by name with the library.</summary>
    public abstract class CommTermFactory
    {
        private static readonly Dictionary<string, CommTermFactory> s_factories = new Dictionary<string, CommTermFactory>();

        protected CommTermFactory(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void Register()
        {
            s_factories[Name] = this;
        }

        /// <summary>Given the channel into the other side, returns the channel into this side.</summary>
        public abstract IMessageChannel Create(IMessageChannel outputTransfer);

        /// <summary>Host side: connects to the factory registered under the name.</summary>
        public static IMessageChannel Connect(string name, IMessageChannel hostChannel)
        {
            if (!s_factories.TryGetValue(name, out CommTermFactory factory))
            {
                throw new InvalidOperationException($"No factory registered for \"{name}\"");
            }
            return factory.Create(hostChannel);
        }
    }
}

namespace Autodesk.Inventor.IPC.Utility
{
    public static class MessageExtensions
    {
        public static void _WriteString(this BinaryWriter writer, string value)
        {
            writer.Write(value ?? string.Empty);
        }

        public static void _Write(this BinaryWriter writer, string value)
        {
            writer._WriteString(value);
        }

        public static string _ReadString(this BinaryReader reader)
        {
            return reader.ReadString();
        }

        internal static object _Read(this BinaryReader reader, Type type)
        {
            if (type == typeof(string)) return reader._ReadString();
            if (type == typeof(bool)) return reader.ReadBoolean();
            if (type == typeof(int)) return reader.ReadInt32();
            if (type == typeof(uint)) return reader.ReadUInt32();
            if (type == typeof(ulong)) return reader.ReadUInt64();
            if (type == typeof(byte)) return reader.ReadByte();
            throw new NotSupportedException($"No wire format for {type}");
        }

        private static void _WriteValue(this BinaryWriter writer, object value)
        {
            switch (value)
            {
                case null:
                case string _: writer._WriteString((string)value); break;
                case bool b: writer.Write(b); break;
                case int i: writer.Write(i); break;
                case uint u: writer.Write(u); break;
                case ulong ul: writer.Write(ul); break;
                case byte by: writer.Write(by); break;
                default: throw new NotSupportedException($"No wire format for {value?.GetType()}");
            }
        }

        /// <summary>Host side: sends a message on a channel; returns a reader over the reply.</summary>
        public static BinaryReader Send(this IMessageChannel channel, string messageName, params object[] args)
        {
            var message = new MemoryStream();
            var writer = new BinaryWriter(message);
            writer._WriteString(messageName);
            foreach (object arg in args)
            {
                writer._WriteValue(arg);
            }
            writer.Flush();
            return new BinaryReader(new MemoryStream(channel.Transfer(message.ToArray())));
        }
    }

    public static class InterOper
    {
        /// <summary>Device pixels per inch of the screen; the stand-in has no screen, so the default.</summary>
        private const double ScreenDpi = 96.0;

        /// <summary>Turns device pixels into WPF units, 96 to the inch.</summary>
        public static System.Windows.Size GDISizeToWPFSize(uint width, uint height)
        {
            return new System.Windows.Size(width * 96.0 / ScreenDpi, height * 96.0 / ScreenDpi);
        }
    }
}
