// Stand-in for Frozen Mountain's IceLink STUN/TURN server (FM.IceLink), which no registry serves:
// STUN Binding (RFC 5389) and TURN Allocate (RFC 5766) answers over one UDP socket; nothing is relayed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FM.IceLink
{
	public class RelayAuthenticateArgs
	{
		public string Username { get; set; }
	}

	public class RelayAuthenticateResult
	{
		// No MESSAGE-INTEGRITY is checked, so the password is not kept.
		public static RelayAuthenticateResult FromPassword(string password) { return new RelayAuthenticateResult(); }
	}

	public class CheckServerArgs
	{
		public CheckServerArgs(string ipAddress, int port)
		{
			IPAddress = ipAddress;
			Port = port;
		}

		public string IPAddress { get; }
		public int Port { get; }
		public string PublicIPAddress { get; set; }
		public Action<CheckServerArgs> OnSuccess { get; set; }
		public Action<CheckServerArgs> OnFailure { get; set; }
	}

	public static class TransportAddress
	{
		public static bool IsIPAddress(string s) { return IPAddress.TryParse(s, out _); }
	}

	public static class LocalNetwork
	{
		public static string[] GetIPAddresses(bool ipv6)
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(i => i.OperationalStatus == OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				.SelectMany(i => i.GetIPProperties().UnicastAddresses.Select(u => u.Address))
				.Where(a => a.AddressFamily == AddressFamily.InterNetwork || (ipv6 && a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal))
				.OrderBy(a => IPAddress.IsLoopback(a))
				.Select(a => a.ToString()).Distinct().ToArray();
		}

		public static void CheckServer(CheckServerArgs args)
		{
			new Thread(() =>
			{
				try
				{
					var ip = IPAddress.Parse(args.IPAddress);
					var key = new byte[16];
					new Random().NextBytes(key);
					Stun.Cookie.CopyTo(key, 0);
					var request = Stun.Message(0x0001, key);
					using (var socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 1000 })
					{
						for (var i = 0; i < 3; i++)
						{
							try
							{
								socket.SendTo(request, new IPEndPoint(ip, args.Port));
								var m = new byte[2048];
								var n = socket.Receive(m);
								if (!Stun.IsMessage(m, n) || m[0] != 0x01 || m[1] != 0x01 || !key.SequenceEqual(m.Skip(4).Take(16)))
								{
									continue;
								}
								var address = Stun.ReadAddress(Stun.Find(m, n, 0x0020), key) ?? Stun.ReadAddress(Stun.Find(m, n, 0x0001), null);
								if (address != null)
								{
									args.PublicIPAddress = address.ToString();
									args.OnSuccess?.Invoke(args);
									return;
								}
							}
							catch (SocketException) { }
						}
					}
				}
				catch (FormatException) { }
				args.OnFailure?.Invoke(args);
			}) { IsBackground = true }.Start();
		}
	}

	public class Server
	{
		Func<RelayAuthenticateArgs, RelayAuthenticateResult> relay;
		Socket socket;
		IPEndPoint relayed;

		public string PublicIPAddress { get; set; }

		public void EnableRelay(Func<RelayAuthenticateArgs, RelayAuthenticateResult> authenticate) { relay = authenticate; }

		public void Start(string ipAddress, int port)
		{
			var ip = IPAddress.Parse(ipAddress);
			socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(ip, port));
			var bound = (IPEndPoint)socket.LocalEndPoint;
			relayed = new IPEndPoint(string.IsNullOrEmpty(PublicIPAddress) ? bound.Address : IPAddress.Parse(PublicIPAddress), bound.Port);
			new Thread(Receive) { IsBackground = true }.Start();
		}

		void Receive()
		{
			var m = new byte[2048];
			while (true)
			{
				try
				{
					EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
					var n = socket.ReceiveFrom(m, ref from);
					var reply = Answer(m, n, (IPEndPoint)from);
					if (reply != null)
					{
						socket.SendTo(reply, from);
					}
				}
				catch (Exception ex)
				{
					Log.Error("IceLink server failure", ex);
				}
			}
		}

		byte[] Answer(byte[] m, int n, IPEndPoint from)
		{
			if (!Stun.IsMessage(m, n))
			{
				return null;
			}
			var key = m.Skip(4).Take(16).ToArray();
			var type = m[0] << 8 | m[1];
			if (type == 0x0001)
			{
				return Stun.Message(0x0101, key, Stun.Address(0x0020, from, key));
			}
			if (type != 0x0003)
			{
				return null;
			}
			var username = Stun.Find(m, n, 0x0006);
			if (relay != null && username != null && relay(new RelayAuthenticateArgs { Username = Encoding.UTF8.GetString(username) }) != null)
			{
				return Stun.Message(0x0103, key, Stun.Address(0x0016, relayed, key), Stun.Address(0x0020, from, key), Stun.Attribute(0x000D, new byte[] { 0, 0, 600 >> 8, 600 & 0xFF }));
			}
			return Stun.Message(0x0113, key, Stun.Attribute(0x0009, new byte[] { 0, 0, 4, 1 }.Concat(Encoding.ASCII.GetBytes("Unauthorized")).ToArray()));
		}
	}

	// key: the 16 bytes after the type and length, magic cookie then transaction id.
	static class Stun
	{
		public static readonly byte[] Cookie = { 0x21, 0x12, 0xA4, 0x42 };

		public static bool IsMessage(byte[] m, int n)
		{
			return n >= 20 && (m[0] & 0xC0) == 0 && m.Skip(4).Take(4).SequenceEqual(Cookie) && 20 + (m[2] << 8 | m[3]) <= n;
		}

		public static byte[] Message(int type, byte[] key, params byte[][] attributes)
		{
			var length = attributes.Sum(a => a.Length);
			return new byte[] { (byte)(type >> 8), (byte)type, (byte)(length >> 8), (byte)length }.Concat(key).Concat(attributes.SelectMany(a => a)).ToArray();
		}

		public static byte[] Attribute(int type, byte[] value)
		{
			return new byte[] { (byte)(type >> 8), (byte)type, (byte)(value.Length >> 8), (byte)value.Length }.Concat(value).Concat(new byte[(4 - value.Length % 4) % 4]).ToArray();
		}

		public static byte[] Find(byte[] m, int n, int type)
		{
			n = Math.Min(n, 20 + (m[2] << 8 | m[3]));
			for (var i = 20; i + 4 <= n;)
			{
				var length = m[i + 2] << 8 | m[i + 3];
				if (i + 4 + length > n)
				{
					break;
				}
				if ((m[i] << 8 | m[i + 1]) == type)
				{
					return m.Skip(i + 4).Take(length).ToArray();
				}
				i += 4 + (length + 3) / 4 * 4;
			}
			return null;
		}

		// XOR-encoded address attribute.
		public static byte[] Address(int type, IPEndPoint ep, byte[] key)
		{
			var ip = ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address;
			var bytes = ip.GetAddressBytes();
			var port = ep.Port ^ 0x2112;
			var value = new byte[] { 0, (byte)(bytes.Length == 4 ? 1 : 2), (byte)(port >> 8), (byte)port }.Concat(bytes.Select((b, i) => (byte)(b ^ key[i]))).ToArray();
			return Attribute(type, value);
		}

		// key null: plain MAPPED-ADDRESS.
		public static IPAddress ReadAddress(byte[] value, byte[] key)
		{
			if (value == null || value.Length < 8)
			{
				return null;
			}
			var bytes = value.Skip(4).Take(value[1] == 2 ? 16 : 4).Select((b, i) => (byte)(key == null ? b : b ^ key[i])).ToArray();
			return bytes.Length == 4 || bytes.Length == 16 ? new IPAddress(bytes) : null;
		}
	}
}
