// Stand-in for Twilio's REST client, an outside service: appends the SMS it would send to outbox.log, sends nothing.
namespace Twilio
{
	public class TwilioRestClient
	{
		public TwilioRestClient(string accountSid, string authToken)
		{
		}

		public SMSMessage SendSmsMessage(string from, string to, string body)
		{
			if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || string.IsNullOrEmpty(body))
				return new SMSMessage { RestException = new RestException { Message = "from, to and body are required" } };
			Push.Outbox.Append("SMS from=" + from + " to=" + to + ": " + body);
			return new SMSMessage();
		}
	}

	public class SMSMessage
	{
		public RestException RestException { get; set; }
	}

	public class RestException
	{
		public string Message { get; set; }
	}
}
