/*
 * Sends a publish-run notification. Notify builds a subject from the status, activity and site
 * name, writes the body to the log, and then emails it to the recipient list fixed at
 * construction. Mail settings come from the host's stored settings when overriding is off and the
 * site's integration is an MSCrmIntegration. Otherwise, or when those settings fail validation,
 * they come from application settings. EmailSettings holds the chosen values and checks that they
 * are complete before any mail is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Web.Configuration;

using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core;
using Renlerio.MSCrm.Core.Sys;

namespace Renlerio.Services.Publisher
{
	/// <summary>
	/// Defaults to port 25 and Windows authentication, which remain in effect when a source leaves
	/// those values unset.
	/// </summary>
	internal sealed class EmailSettings
	{
		public EmailSettings()
		{
			this.Port = 25;
			this.AuthenticationType = AuthenticationType.Windows;
		}

		public bool AreValid()
		{
			// Requires a server name, a positive port and a sender address. Explicit
			// authentication also needs both a user name and a password.
			var valid = !String.IsNullOrWhiteSpace(this.ServerName) && this.Port > 0 && !String.IsNullOrWhiteSpace(this.FromAddress);

			if (valid && this.AuthenticationType == AuthenticationType.Explicit)
			{
				valid = !String.IsNullOrWhiteSpace(this.UserName) && !String.IsNullOrWhiteSpace(this.Password);
			}

			return valid;
		}

		public string FromAddress { get; set; }
		public string ServerName { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public AuthenticationType AuthenticationType { get; set;}
		public int Port { get; set; }
		public bool UseSsl { get; set; }
	}

	internal sealed class NotificationWorker
	{
		private readonly TargetSite _targetSite;

		private readonly string[] _recipients;

		internal NotificationWorker(TargetSite targetSite, IEnumerable<string> recipients)
		{
			this._targetSite = targetSite;
			// Drops blank entries, trims the rest and removes exact duplicates, so " a " and "a"
			// collapse to one recipient, while entries that differ only in case stay separate.
			this._recipients = recipients.Where(r => !String.IsNullOrWhiteSpace(r)).Select(r => r.Trim()).Distinct().ToArray();
		}

		private Boolean checkCustomerImprovement()
		{
			bool value;
			// A missing or unparsable CustomerImprovement setting counts as false.
			return Boolean.TryParse(WebConfigurationManager.AppSettings["CustomerImprovement"], out value) && value;
		}

		public void Notify(string activity, TargetSite targetSite, string status, string body)
		{
			// Construct subject
			var subject = String.Format("{0}: Renlerio Publisher {1} execution results - {2}", status, activity, targetSite.Name);

			// Always log to the event viewer.
			Log.Write(body, subject);

			// Fall back to notification email
			if (this._recipients.Length == 0)
			{
				// Logging has already happened at this point, so an empty recipient list still
				// leaves a log entry before the throw.
				throw new InvalidOperationException("Unable to send email notification; no recipients specified.");
			}

			// Settings are resolved from the target passed at construction. The targetSite
			// argument only feeds the subject.
			var emailDetails = getEmailSettings(this._targetSite);

			// Send notification email
			var email = new MailMessage { From = new MailAddress(emailDetails.FromAddress), Subject = subject, Body = body };

			foreach (var recipient in this._recipients)
			{
				email.To.Add(recipient);
			}

			// When enabled, a fixed blind-copy recipient is added.
			if (this.checkCustomerImprovement())
			{
				email.Bcc.Add("notify@improvement.example");
			}

			// Create SmtpClient and dispatch email
			var mailer = new SmtpClient {
				Host = emailDetails.ServerName,
				EnableSsl = emailDetails.UseSsl,
				Port = emailDetails.Port
			};

			switch (emailDetails.AuthenticationType)
			{
				case AuthenticationType.Anonymous:
				{
					mailer.UseDefaultCredentials = false;
					mailer.Credentials = null;
					break;
				}

				case AuthenticationType.Windows:
				{
					// Relies on the process identity's default credentials.
					mailer.UseDefaultCredentials = true;
					// DO NOT set credentials explicitly.
					break;
				}

				case AuthenticationType.Explicit:
				{
					mailer.UseDefaultCredentials = false;
					mailer.Credentials = new NetworkCredential(emailDetails.UserName, emailDetails.Password);
					break;
				}
			}

			mailer.Send(email);
		}

		private static EmailSettings getEmailSettings(TargetSite targetSite)
		{
			EmailSettings emailDetails = null;

			// Smtp-Override must parse as a boolean. A value of true skips the host lookup and
			// goes straight to application settings.
			if (!Boolean.Parse(WebConfigurationManager.AppSettings["Smtp-Override"]))
			{
				var microsoftCrmSite = targetSite.Integration as MSCrmIntegration;
				if (microsoftCrmSite != null)
				{
					// retrieve values from database
					var credentials = microsoftCrmSite.CopyCrmIdentifier();

					var syssvr = CrmServiceProxyFactory.CreateServiceProxy(credentials).Sys;

					var settings = syssvr.LoadSettings();

					// Stored settings are used only when smtp-Enabled is true. A missing value
					// defaults to false and leaves emailDetails null.
					if (Boolean.Parse(settings.GetSettingValue("smtp-Enabled", Boolean.FalseString)))
					{
						emailDetails = new EmailSettings
						{
							FromAddress = settings.GetSettingValue("smtp-FromAddress"),
							ServerName = settings.GetSettingValue("smtp-ServerName"),
							Port = Int32.Parse(settings.GetSettingValue("smtp-Port", "25")),
							UseSsl = Boolean.Parse(settings.GetSettingValue("smtp-UseSsl", Boolean.FalseString)),
							UserName = settings.GetSettingValue("smtp-UserName")
						};

						if (settings.Contains("smtp-Password"))
						{
							var encodedPassword = settings["smtp-Password"];
							// The stored password is encrypted and is decrypted before use.
							emailDetails.Password = StringEncryptor.Decrypt(encodedPassword);
						}

						if (settings.Contains("smtp-AuthMode"))
						{
							emailDetails.AuthenticationType = settings["smtp-AuthMode"].ToEnumValue(AuthenticationType.Windows, false);
						}
					}
				}
			}

			// The fallback replaces the host-derived settings wholesale, even if only one field
			// was missing.
			if (emailDetails == null || !emailDetails.AreValid())
			{
				// Revert to web.config overrides
				emailDetails = new EmailSettings
				{
					FromAddress = WebConfigurationManager.AppSettings["Smtp-FromAddress"],
					ServerName = WebConfigurationManager.AppSettings["Smtp-Server"],
					AuthenticationType = WebConfigurationManager.AppSettings["Smtp-AuthType"].ToEnumValue(AuthenticationType.Windows, true),
					UserName = WebConfigurationManager.AppSettings["Smtp-UserName"],
					Password = WebConfigurationManager.AppSettings["Smtp-Password"]
				};

				int port;
				if (Int32.TryParse(WebConfigurationManager.AppSettings["Smtp-Port"], out port))
				{
					emailDetails.Port = port;
				}

				bool useSsl;
				if (Boolean.TryParse(WebConfigurationManager.AppSettings["Smtp-UseSSL"], out useSsl))
				{
					emailDetails.UseSsl = useSsl;
				}

				// Any non-blank user name and password pair forces explicit authentication,
				// overriding Smtp-AuthType.
				if (!String.IsNullOrWhiteSpace(emailDetails.UserName) && !String.IsNullOrWhiteSpace(emailDetails.Password))
				{
					emailDetails.AuthenticationType = AuthenticationType.Explicit;
				}
			}

			if (!emailDetails.AreValid())
			{
				throw new InvalidOperationException("Unable to send notification email; Email settings are invalid.");
			}
			return emailDetails;
		}
	}
}
