/*
 * Builds a report line from a random serial, the current time, channel, type and message, and
 * writes it through CreateFile as in-<channel>-<serial>.txt under a fixed root directory.
 */
using System;
using System.Linq;

namespace IxtaDor
{
    class GenerateInterfaceFile
    {

        string RootDirectory = "c:/satin/interface";
        private static Random random = new Random();

        public static string SerialNumber { get; set; }
        public static void Generate(string Message = "failure", string Channel = "sync", string MessageType = "Report")
        {


            CreateFile createFile = new CreateFile();
            GenerateInterfaceFile generator = new GenerateInterfaceFile();

            // Assigned before FileMessage, which reads this static property.
            SerialNumber = generator.RandomString();
            createFile.FileText = generator.FileMessage(Channel, Message, MessageType);
            createFile.FileName = "in-" + Channel + "-" + SerialNumber + ".txt";
            createFile.DirectoryPath = generator.RootDirectory;
            Console.WriteLine(generator.RootDirectory);
            createFile.Create();
        }
        private string RandomString(int length = 8)
        {
            // Eight digits by default; repeats are possible.
            const string chars = "0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        private string FileMessage(string Channel, string Message, string MessageType)
        {
            string content = string.Format("{0} {1}  {2} {3}  {4}",SerialNumber, DateTime.Now, Channel, MessageType, Message.Length);

            // Leaves 100 minus the prefix length spaces before the message, so it starts at column
            // 100: a 50-character prefix and 7-character message give padding 57 and a
            // 107-character line.
            int paddingLength = 100 - content.Length + Message.Length;
            content =  content + Message.PadLeft(paddingLength);
            return content;


        }
    }
}
