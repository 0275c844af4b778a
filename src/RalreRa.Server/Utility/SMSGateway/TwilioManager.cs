/*
 * Builds a Twilio REST client from the account SID and auth token in the app settings.
 */
using System.Configuration;
using Twilio;

namespace RalreRa.Server.Utility.SMSGateway
{
	public static class TwilioManager
	{
		public static TwilioRestClient GetClient()
		{
			return new TwilioRestClient(ConfigurationManager.AppSettings["twilioAccountSid"], ConfigurationManager.AppSettings["twilioAuthToken"]);
		}
	}
}
