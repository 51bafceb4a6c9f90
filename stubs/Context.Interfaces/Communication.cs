// Stands in for the host framework's communication interfaces (Context.Interfaces.Communication);
// the message classes are in the Communication folder.
using System;
using System.Runtime.InteropServices;

namespace Context.Interfaces.Communication
{
	public delegate void MessageEventHandler(ICommunicationChannel channel, string address);

	public interface ICommunicationChannel : IDisposable
	{
		string ID { get; }
		string Name { get; }
		string Prefix { get; }
		bool CanListen { get; }
		bool HasData { get; }
		bool IsConnected { get; }
		string LastErrorMessage { get; }
		event EventHandler<ProgressEventArgs> Progress;
		event EventHandler<CommunicationErrorEventArgs> Error;
		string[] Listen();
		void StopListen();
		object Receive(string address);
		bool Send(object message, string address);
		void Reset();
	}

	[Guid("73C4851F-9838-4BE5-A49A-AC30E976B088")]
	public interface ICommunicationManager
	{
		bool Active { get; set; }
		void RegisterChannel(ICommunicationChannel channel);
		void UnregisterChannel(ICommunicationChannel channel);
		ICommunicationChannel[] ListCommunicationChannels();
		ICommunicationChannel GetChannel(string channelId);
		event MessageEventHandler OnMessage;
	}

	[Guid("E0026412-EF24-4262-9F32-9A1A7DA6DEA2")]
	public interface ICommunicationHub : IDisposable
	{
		void Queue(ICommunicationChannel channel, string address);
	}
}
