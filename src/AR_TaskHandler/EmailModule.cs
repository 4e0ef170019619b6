/*
 * Sends email over SMTP through a single shared EmailModule whose properties hold the server, port
 * and sender used by the array-based overloads. The string overloads and the four-argument array
 * overload funnel into one builder that sends plain text; the overload with CC and BCC arrays
 * skips null entries and sends HTML. The list-based overload takes server, port and sender as
 * arguments and formats attachment paths with the current date. Each send checks server and sender
 * first, then builds one message, sends it synchronously and disposes client and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Mail;

namespace AR_TaskHandler
{
    class EmailModule
    {
        /// <summary>
        /// Created on first access to Instance and kept for the life of the process, so property
        /// values set by one caller apply to every later send.
        /// </summary>
        static EmailModule instance = null;
        private EmailModule() { }
        public static EmailModule Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new EmailModule();
                }
                return instance;
            }
        }

        public string SmtpServer { get; set; }
        /// <summary>
        /// Must be set to a positive port before sending: left at its default of 0, the assignment
        /// to SmtpClient.Port throws ArgumentOutOfRangeException.
        /// </summary>
        public int SmtpPort { get; set; }
        public string SmtpEmailFrom { get; set; }
        /// <summary>
        /// Display name paired with SmtpEmailFrom; only the two array-based overloads that build
        /// the sender from the properties apply it.
        /// </summary>
        public string SmtpEmailFromDisplayAs { get; set; }
        public string DebugEmailRecipient { get; set; }
        public string DebugCCRecipient { get; set; }


        /// <summary>
        /// Wraps the single address in an array and sends without attachments; new MailAddress
        /// throws FormatException for a malformed address before any connection is made.
        /// </summary>
        public void SendSmtpMail(string Recipient, string Subject, string Body)
        {
            SendSmtpMail(new MailAddress[] { new MailAddress(Recipient) }, Subject, Body, null);

        }

        public void SendSmtpMail(string Recipient, string Subject, string Body, Attachment File)
        {
            MailAddress[] recipients = { new MailAddress(Recipient) };

            SendSmtpMail(recipients, Subject, Body, new Attachment[] { File});

        }

        public void SendSmtpMail(MailAddress[] Recipients, string Subject, string Body)
        {
            SendSmtpMail(Recipients, Subject, Body, null);
        }

        public void SendSmtpMail(MailAddress[] Recipients, string Subject, string Body, Attachment[] Files)
        {
            // Both checks run before any client is created and throw a plain Exception rather than
            // a specific type, so callers cannot tell them apart from send failures by type.
            if (String.IsNullOrEmpty(SmtpServer))
            {
                throw new Exception("Smtp server not provided");
            }
            if (String.IsNullOrEmpty(SmtpEmailFrom))
            {
                throw new Exception("Smtp email from not provided");
            }

            using (SmtpClient smtpClient = new SmtpClient())
            {
                //---------------------------------------------------------------------------
                // Prepare SMTP Client and write 1 message per email
                //---------------------------------------------------------------------------
                smtpClient.Host = SmtpServer;
                smtpClient.Port = SmtpPort;
                smtpClient.EnableSsl = false;
                MailAddress from = new MailAddress(SmtpEmailFrom, SmtpEmailFromDisplayAs);

                // Disposing the message also disposes every attachment added to it, so Attachment
                // objects passed in cannot be reused after this call.
                using (MailMessage emailMessage = new MailMessage())
                {
                    emailMessage.From = from;

                    // A null Recipients array is accepted and leaves To empty; elements themselves
                    // are added without a null check.
                    if (Recipients != null)
                    {
                        foreach (MailAddress recipient in Recipients)
                        {
                            emailMessage.To.Add(recipient);
                        }
                    }

                    if (Files != null)
                    {
                        foreach (Attachment file in Files)
                        {
                            emailMessage.Attachments.Add(file);
                        }
                    }

                    // IsBodyHtml stays at its default of false, so Body is sent as plain text
                    // encoded in UTF-8.
                    emailMessage.Subject = Subject;
                    emailMessage.Body = Body;
                    emailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    smtpClient.Send(emailMessage);
                }
            }
        }

        public void SendSmtpMail(MailAddress[] Recipients, string Subject, string Body, Attachment[] Files,
            MailAddress[] CarbonCopies, MailAddress[] BCarbonCopies = null)
        {
            if (String.IsNullOrEmpty(SmtpServer))
            {
                throw new Exception("Smtp server not provided");
            }
            if (String.IsNullOrEmpty(SmtpEmailFrom))
            {
                throw new Exception("Smtp email from not provided");
            }

            using (SmtpClient smtpClient = new SmtpClient())
            {
                //---------------------------------------------------------------------------
                // Prepare SMTP Client and write 1 message per email
                //---------------------------------------------------------------------------
                smtpClient.Host = SmtpServer;
                smtpClient.Port = SmtpPort;
                smtpClient.EnableSsl = false;
                MailAddress from = new MailAddress(SmtpEmailFrom, SmtpEmailFromDisplayAs);

                using (MailMessage emailMessage = new MailMessage())
                {
                    emailMessage.From = from;

                    if (Recipients != null)
                    {
                        foreach (MailAddress recipient in Recipients)
                        {
                            // Null entries are skipped here and in the CC and BCC loops, so
                            // callers can pass arrays with unset slots.
                            if (recipient != null)
                            {
                                emailMessage.To.Add(recipient);
                            }
                        }
                    }

                    if (CarbonCopies != null)
                    {
                        foreach (MailAddress carbonCopy in CarbonCopies)
                        {
                            if (carbonCopy != null)
                            {
                                emailMessage.CC.Add(carbonCopy);
                            }
                        }
                    }

                    if (BCarbonCopies != null)
                    {
                        foreach (MailAddress carbonCopy in BCarbonCopies)
                        {
                            if (carbonCopy != null)
                            {
                                emailMessage.Bcc.Add(carbonCopy);
                            }
                        }
                    }

                    if (Files != null)
                    {
                        foreach (Attachment file in Files)
                        {
                            emailMessage.Attachments.Add(file);
                        }
                    }

                    emailMessage.Subject = Subject;
                    // This overload alone sends Body as HTML; the other overloads send plain text.
                    emailMessage.IsBodyHtml = true;
                    emailMessage.Body = Body;
                    emailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    smtpClient.Send(emailMessage);
                }
            }
        }

        /// <summary>
        /// The parameters SmtpServer and SmtpEmailFrom shadow the properties of the same names, so
        /// the checks and settings below use the arguments; no display name is applied to the
        /// sender.
        /// </summary>
        public void SendSmtpMail(List<string> Recipients, string Subject, string Body, List<string> Files,
            string SmtpServer, int SMTPport, string SmtpEmailFrom, List<string> CarbonCopies, List<string> BCarbonCopies = null)
        {
            if (String.IsNullOrEmpty(SmtpServer))
            {
                throw new Exception("Smtp server not provided");
            }
            if (String.IsNullOrEmpty(SmtpEmailFrom))
            {
                throw new Exception("Smtp email from not provided");
            }

            using (SmtpClient smtpClient = new SmtpClient())
            {
                //---------------------------------------------------------------------------
                // Prepare SMTP Client and write 1 message per email
                //---------------------------------------------------------------------------
                smtpClient.Host = SmtpServer;
                smtpClient.Port = SMTPport;
                smtpClient.EnableSsl = false;
                MailAddress from = new MailAddress(SmtpEmailFrom);

                using (MailMessage emailMessage = new MailMessage())
                {
                    emailMessage.From = from;

                    if (Recipients != null)
                    {
                        foreach (String recipient in Recipients)
                        {
                            // Recipient strings are not null-checked, unlike the copy lists, so
                            // every entry must be a valid address or new MailAddress throws.
                            emailMessage.To.Add(new MailAddress(recipient));
                        }
                    }

                    if (CarbonCopies != null)
                    {
                        foreach (String carbonCopy in CarbonCopies)
                        {
                            if (carbonCopy != null)
                            {
                                emailMessage.CC.Add(new MailAddress(carbonCopy));
                            }
                        }
                    }

                    if (BCarbonCopies != null)
                    {
                        foreach (String carbonCopy in BCarbonCopies)
                        {
                            if (carbonCopy != null)
                            {
                                emailMessage.Bcc.Add(new MailAddress(carbonCopy));
                            }
                        }
                    }

                    if (Files != null)
                    {
                        foreach (String file in Files)
                        {
                            // Each path is a format string whose {0} is replaced by the current
                            // local date as MMddyyyy, eight digits; a path without {0} is used
                            // unchanged, and a literal brace must be doubled or String.Format
                            // throws FormatException. The file is opened when the Attachment is
                            // created, so a missing file throws before sending.
                            emailMessage.Attachments.Add(new Attachment(String.Format(file, DateTime.Now.ToString("MMddyyyy"))));
                        }
                    }

                    emailMessage.Subject = Subject;
                    emailMessage.Body = Body;
                    emailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    smtpClient.Send(emailMessage);
                }
            }
        }       
    }
    
}
