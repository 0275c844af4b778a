// Stand-in for Frozen Mountain's IceLink STUN/TURN server (FM.IceLink), which no registry serves:
// a STUN (RFC 5389) server over one UDP socket, and with relay credentials a TURN (RFC 5766) relay over UDP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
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
		public string Password { get; private set; }

		public static RelayAuthenticateResult FromPassword(string password) { return new RelayAuthenticateResult { Password = password }; }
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
					var key = Stun.NewKey();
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
								var address = Stun.ReadEndPoint(Stun.Find(m, n, 0x0020), key) ?? Stun.ReadEndPoint(Stun.Find(m, n, 0x0001), null);
								if (address != null)
								{
									args.PublicIPAddress = address.Address.ToString();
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
		const string Realm = "icelink";
		readonly string nonce = Guid.NewGuid().ToString("N");
		readonly ConcurrentDictionary<IPEndPoint, Allocation> allocations = new ConcurrentDictionary<IPEndPoint, Allocation>();
		Func<RelayAuthenticateArgs, RelayAuthenticateResult> relay;
		Socket socket;

		public string PublicIPAddress { get; set; }

		public void EnableRelay(Func<RelayAuthenticateArgs, RelayAuthenticateResult> authenticate) { relay = authenticate; }

		public void Start(string ipAddress, int port)
		{
			var ip = IPAddress.Parse(ipAddress);
			socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(ip, port));
			new Thread(Receive) { IsBackground = true }.Start();
		}

		// A TURN allocation (RFC 5766): its relay socket, and the peers it may talk to.
		class Allocation
		{
			public Socket Socket;
			public DateTime Expires;
			public readonly ConcurrentDictionary<IPAddress, DateTime> Permissions = new ConcurrentDictionary<IPAddress, DateTime>();
			public readonly ConcurrentDictionary<int, IPEndPoint> Channels = new ConcurrentDictionary<int, IPEndPoint>();

			public bool Permits(IPAddress peer) { return Permissions.TryGetValue(peer, out var until) && until > DateTime.UtcNow; }
		}

		static EndPoint Any(Socket s) { return new IPEndPoint(s.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0); }

		void Receive()
		{
			var m = new byte[2048];
			while (true)
			{
				try
				{
					var from = Any(socket);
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

		// What the peers send to the allocation's relay socket goes to its client, until the allocation ends.
		void Relay(IPEndPoint client, Allocation a)
		{
			var m = new byte[2048];
			while (a.Expires > DateTime.UtcNow)
			{
				try
				{
					var from = Any(a.Socket);
					var n = a.Socket.ReceiveFrom(m, ref from);
					var peer = (IPEndPoint)from;
					if (a.Permits(peer.Address))
					{
						var channel = a.Channels.FirstOrDefault(c => c.Value.Equals(peer)).Key;
						var key = Stun.NewKey();
						socket.SendTo(channel != 0 ? new byte[] { (byte)(channel >> 8), (byte)channel, (byte)(n >> 8), (byte)n }.Concat(m.Take(n)).ToArray()
							: Stun.Message(0x0017, key, Stun.Address(0x0012, peer, key), Stun.Attribute(0x0013, m.Take(n).ToArray())), client);
					}
				}
				catch (SocketException) { }
			}
			((ICollection<KeyValuePair<IPEndPoint, Allocation>>)allocations).Remove(new KeyValuePair<IPEndPoint, Allocation>(client, a));
			a.Socket.Close();
		}

		byte[] Answer(byte[] m, int n, IPEndPoint from)
		{
			var a = allocations.TryGetValue(from, out var found) && found.Expires > DateTime.UtcNow ? found : null;
			IPEndPoint peer;
			if (n >= 4 && (m[0] & 0xC0) == 0x40)
			{
				// ChannelData: to the channel's peer.
				if (a != null && a.Channels.TryGetValue(m[0] << 8 | m[1], out peer) && 4 + (m[2] << 8 | m[3]) <= n)
				{
					a.Socket.SendTo(m, 4, m[2] << 8 | m[3], SocketFlags.None, peer);
				}
				return null;
			}
			if (!Stun.IsMessage(m, n))
			{
				return null;
			}
			var key = m.Skip(4).Take(16).ToArray();
			var type = m[0] << 8 | m[1];
			peer = Stun.ReadEndPoint(Stun.Find(m, n, 0x0012), key);
			if (type == 0x0001)
			{
				return Stun.Message(0x0101, key, Stun.Address(0x0020, from, key));
			}
			if (type == 0x0016)
			{
				// Send indication: its DATA goes from the relay socket to a permitted peer.
				var data = Stun.Find(m, n, 0x0013);
				if (a != null && peer != null && data != null && a.Permits(peer.Address))
				{
					a.Socket.SendTo(data, peer);
				}
				return null;
			}
			if (type != 0x0003 && type != 0x0004 && type != 0x0008 && type != 0x0009)
			{
				return null;
			}
			var secret = Authenticate(m, n);
			if (secret == null)
			{
				return Stun.Message(type | 0x0110, key, Stun.Error(401, "Unauthorized"), Stun.Attribute(0x0014, Encoding.UTF8.GetBytes(Realm)), Stun.Attribute(0x0015, Encoding.UTF8.GetBytes(nonce)));
			}
			if (type == 0x0003 && a == null)
			{
				var ip = ((IPEndPoint)socket.LocalEndPoint).Address;
				a = allocations[from] = new Allocation { Socket = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 1000 } };
				a.Socket.Bind(new IPEndPoint(ip, 0));
				a.Expires = DateTime.UtcNow.AddSeconds(600);
				var allocation = a;
				new Thread(() => Relay(from, allocation)) { IsBackground = true }.Start();
			}
			if (a == null)
			{
				return Stun.Message(type | 0x0110, key, Stun.Error(437, "Allocation Mismatch"));
			}
			if (type == 0x0003 || type == 0x0004)
			{
				var asked = Stun.Find(m, n, 0x000D);
				var lifetime = Math.Min(asked == null ? 600 : asked[0] << 24 | asked[1] << 16 | asked[2] << 8 | asked[3], 3600);
				a.Expires = DateTime.UtcNow.AddSeconds(lifetime);
				var bound = (IPEndPoint)a.Socket.LocalEndPoint;
				var relayed = new IPEndPoint(string.IsNullOrEmpty(PublicIPAddress) ? bound.Address : IPAddress.Parse(PublicIPAddress), bound.Port);
				var times = Stun.Attribute(0x000D, new byte[] { 0, 0, (byte)(lifetime >> 8), (byte)lifetime });
				return Stun.Sign(type == 0x0003 ? Stun.Message(0x0103, key, Stun.Address(0x0016, relayed, key), Stun.Address(0x0020, from, key), times) : Stun.Message(0x0104, key, times), secret);
			}
			var number = Stun.Find(m, n, 0x000C);
			if (peer == null || type == 0x0009 && number == null)
			{
				return Stun.Message(type | 0x0110, key, Stun.Error(400, "Bad Request"));
			}
			if (type == 0x0009)
			{
				a.Channels[number[0] << 8 | number[1]] = peer;
			}
			a.Permissions[peer.Address] = DateTime.UtcNow.AddSeconds(300);
			return Stun.Sign(Stun.Message(type | 0x0100, key), secret);
		}

		// The long-term key, MD5(username:realm:password), when the request carries our NONCE and its MESSAGE-INTEGRITY checks with that key; else null.
		byte[] Authenticate(byte[] m, int n)
		{
			var at = Stun.Offset(m, n, 0x0008);
			var username = at < 0 ? null : Stun.Find(m, at, 0x0006);
			var password = username == null || relay == null || Encoding.UTF8.GetString(Stun.Find(m, at, 0x0015) ?? new byte[0]) != nonce ? null
				: relay(new RelayAuthenticateArgs { Username = Encoding.UTF8.GetString(username) })?.Password;
			if (password == null)
			{
				return null;
			}
			var key = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(username) + ":" + Realm + ":" + password));
			// The integrity covers the message before the attribute, its length counting up to the attribute's end (a FINGERPRINT after it is not covered).
			var signed = m.Take(at).ToArray();
			signed[2] = (byte)((at + 4) >> 8);
			signed[3] = (byte)(at + 4);
			return new HMACSHA1(key).ComputeHash(signed).SequenceEqual(m.Skip(at + 4).Take(20)) ? key : null;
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

		// Where the first attribute of that type starts, or -1.
		public static int Offset(byte[] m, int n, int type)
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
					return i;
				}
				i += 4 + (length + 3) / 4 * 4;
			}
			return -1;
		}

		public static byte[] Find(byte[] m, int n, int type)
		{
			var i = Offset(m, n, type);
			return i < 0 ? null : m.Skip(i + 4).Take(m[i + 2] << 8 | m[i + 3]).ToArray();
		}

		public static byte[] NewKey()
		{
			var key = new byte[16];
			new Random().NextBytes(key);
			Cookie.CopyTo(key, 0);
			return key;
		}

		public static byte[] Error(int code, string reason)
		{
			return Attribute(0x0009, new byte[] { 0, 0, (byte)(code / 100), (byte)(code % 100) }.Concat(Encoding.ASCII.GetBytes(reason)).ToArray());
		}

		// The message with a MESSAGE-INTEGRITY attribute made with that key.
		public static byte[] Sign(byte[] message, byte[] key)
		{
			message[2] = (byte)((message.Length + 4) >> 8);
			message[3] = (byte)(message.Length + 4);
			return message.Concat(Attribute(0x0008, new HMACSHA1(key).ComputeHash(message))).ToArray();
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
		public static IPEndPoint ReadEndPoint(byte[] value, byte[] key)
		{
			if (value == null || value.Length < 8)
			{
				return null;
			}
			var bytes = value.Skip(4).Take(value[1] == 2 ? 16 : 4).Select((b, i) => (byte)(key == null ? b : b ^ key[i])).ToArray();
			return bytes.Length == 4 || bytes.Length == 16 ? new IPEndPoint(new IPAddress(bytes), (value[2] << 8 | value[3]) ^ (key == null ? 0 : 0x2112)) : null;
		}
	}
}
