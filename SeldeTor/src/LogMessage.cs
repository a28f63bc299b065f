using System;
using SQLite;

namespace SeldeTor
{
    /// <summary>
    /// One line of the local log, stored with its local time.
    /// </summary>
    [Table("LogMessage")]
    public class LogMessage
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Message { get; set; }
        [Indexed]
        public DateTime Date { get; set; }

        public LogMessage()
        {
        }

        public LogMessage(string message, DateTime date)
        {
            Message = message;
            Date = date;
        }
    }
}
