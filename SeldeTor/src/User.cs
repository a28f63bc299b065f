/*
 * Holds a user's profile as an SQLite row keyed by IdUser, and treats Premium as an expiry moment
 * that IsPremium checks against the device's local time.
 */
using System;
using SQLite;

namespace SeldeTor
{
    [Table("User")]
    public class User
    {
        /// <summary>
        /// IdUser is the string id returned by the server. It is not auto-incremented, so it must
        /// be set before the row is stored.
        /// </summary>
        [PrimaryKey]
        public string IdUser { get; set; }

        public string Email { get; set; }
        public DateTime BirthDate { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string TelNum { get; set; }
        public string Language { get; set; }
        public DateTime Premium { get; set; }

        /// <summary>
        /// sqlite-net uses this constructor when it reads rows back.
        /// </summary>
        public User()
        {

        }



        public User(string id, string email, DateTime birthdate, string firstName, string lastName, string telNum, string language, DateTime premium)
        {
            IdUser = id;
            Email = email;
            BirthDate = birthdate;
            FirstName = firstName;
            LastName = lastName;
            TelNum = telNum;
            Language = language;
            Premium = premium;
        }



        /// <summary>
        /// True only while Premium is strictly later than DateTime.Now. An equal moment, or the
        /// default DateTime.MinValue, gives false.
        /// </summary>
        public bool IsPremium()
        {
            DateTime now = DateTime.Now;

            if (Premium > now)
                return true;

            return false;
        }
    }
}
