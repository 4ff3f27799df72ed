/*
 * Sends one HTML email whose settings come from the current user's registry key
 * Software\Norvarix\MailMsg, read through the 32-bit view. The constructor does all the work: it
 * reads every value, blanks the stored password, builds and sends the message, then writes a
 * numeric Status and a StatusTxt message back to the same key. The status codes are 0 for sent, 99
 * for unreadable settings, 57 for rejected recipients, 58 for other SMTP errors and 59 for
 * anything else. The process then ends, so the outcome is visible only through those registry
 * values.
 */
using System;
using System.Net;
using System.Net.Mail;
using Microsoft.Win32;

#pragma warning disable SCS0018
#pragma warning disable CA1416

namespace Mailer
{
    // This class demonstrates how to send mail .
   
    public class SendMail : System.Windows.Forms.ApplicationContext
    {
        /// <summary>
        /// Starts as the hive root; the constructor replaces it with the writable MailMsg subkey.
        /// </summary>
        public RegistryKey nkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
        
        /// <summary>
        /// Closes the key after writing, so each path calls this once, as its final registry write.
        /// </summary>
        void SetReport(int code, string Desc)
        {
            nkey.SetValue("Status", code);
            nkey.SetValue("StatusTxt", Desc);
            nkey.Close();
        }

        public string Attach;
        public string HtmlTxt;
        public string Pass;
        public int Port;
        public int Method;
        public bool UseSsl;
        public string Reciver;           // Mail Reciver Addr
        public string SenderAddr;
        public string SenderName;
        public string Smtp;
        public string Subj;
        public string UserName;
        /// <summary>
        /// Control never leaves this constructor, because both paths end in Environment.Exit.
        /// </summary>
        public SendMail()
        {

            //____________________-Read Registry Key ------------------
            try
            {
                // Opened writable, and created if missing, because the password is cleared and
                // status values are written back.
                nkey = nkey.CreateSubKey(@"Software\Norvarix\MailMsg");
                // A missing string value makes GetValue return null, so ToString throws and the 99
                // status is written.
                Attach = nkey.GetValue("Attachment").ToString();
                HtmlTxt = nkey.GetValue("HtmlTxt").ToString();
                Pass =  nkey.GetValue("Pass").ToString();
                Reciver = nkey.GetValue("Reciver").ToString();
                SenderAddr = nkey.GetValue("SenderAddr").ToString();
                SenderName = nkey.GetValue("SenderName").ToString();
                Smtp = nkey.GetValue("Smtp").ToString();
                Subj = nkey.GetValue("Subj").ToString();
                UserName = nkey.GetValue("UserName").ToString();
                // Convert turns a missing value into 0 or false rather than throwing.
                Method = Convert.ToInt32(nkey.GetValue("Method"));
                UseSsl = Convert.ToBoolean(nkey.GetValue("UseSsl"));
                Port = Convert.ToInt32(nkey.GetValue("Port"));
                // Reached only after every read succeeds, so a failed read leaves the password
                // stored.
                nkey.SetValue("Pass", ""); 
            }
               
            catch
            {
                SetReport(99, "פרמטרים שגויים ברגיסטרי");
                nkey.Close();
                Environment.Exit(-1);
            }
            //_________________Build message ----------------
            MailMessage mail = new MailMessage();
            SmtpClient mclient = new SmtpClient(Smtp);
            try
            {
                mail.From = new MailAddress(SenderAddr, SenderName);
                foreach (var x in Reciver.Split(new String[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    mail.To.Add(x);
                }
                mail.Subject = Subj;
                mail.Body =HtmlTxt;
                mail.IsBodyHtml = true;
                // An empty path means no attachment. A path to a file that cannot be opened throws
                // and gives status 59.
                if (Attach.Length > 0)
                {
                    mail.Attachments.Add(new Attachment(Attach));
                }
                mclient.Port = Port;
                mclient.UseDefaultCredentials = false;
                mclient.Credentials = new NetworkCredential(UserName, Pass);
                mclient.DeliveryMethod = SmtpDeliveryMethod.Network;
                mclient.EnableSsl = UseSsl;

                mclient.Send(mail);
                SetReport(0,"נשלח בהצלחה");
            }
            catch (SmtpFailedRecipientsException)
            {
                
                // This catch must precede the SmtpException one because this type derives from it.
                SetReport(57,"טעות בכתובת הנמען : 57");
                
            }
            catch (SmtpException)
            {
                
                SetReport(58,"טעות של שרת הדואר : 58");
                

            }

            catch (Exception)
            {
                
                SetReport(59,"טעות בזמן משלטח הדואר : 59");
                
            }
            mclient.Dispose();
            mail.Dispose();
            nkey.Close();
            // The exit code is -1 even after a successful send.
            Environment.Exit(-1);
        }
    }
}
