/*
 * Sends account operations to a remote web API as form-encoded POST requests. Each method creates
 * its own HttpClient on the same base address and picks the server operation with the mode query
 * parameter. Login and SubscriptionBought parse the JSON reply, build a User from it and store it
 * through ServiceProvider.Instance.Database.UpdateUser before returning, so the local record
 * follows the server. The other methods either return the raw reply text or reduce the reply to
 * its boolean "ok" field. Six of the eight methods turn any exception into false or a fixed JSON
 * error string, while Login and Register let network and parse errors reach the caller.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace SeldeTor
{
    public class LoginManager
    {
        /// <summary>
        /// Returns the user built from the server reply, null when the reply's "ok" is false, and
        /// throws on an HTTP error status or an unparsable reply.
        /// </summary>
        public async Task<User> Login(string login, string password, string token, string os, string phoneName)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.BaseAddress = new Uri("https://seldetor.example/");

                // The "app" field is always sent as the fixed value "info", next to the caller's
                // credentials and device details.
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("email", login),
                    new KeyValuePair<string, string>("password", password),
                    new KeyValuePair<string, string>("token", token),
                    new KeyValuePair<string, string>("os", os),
                    new KeyValuePair<string, string>("phoneName", phoneName),
                    new KeyValuePair<string, string>("app", "info")
                });

                var result = await httpClient.PostAsync("ws_api.php?mode=LTFRLogin", content);

                // A non-success status throws HttpRequestException here, so a server error
                // surfaces as an exception rather than as a null result.
                result.EnsureSuccessStatusCode();

                string resp = result.Content.ReadAsStringAsync().Result;

                JObject resobj = JObject.Parse(resp);

                // If "ok" is missing or not a boolean, the cast throws instead of returning null.
                if ((bool)resobj["ok"])
                {
                    // Both dates go through DateTime.Parse under the current culture, and a
                    // missing or unparsable date throws. The premiumLT4F value becomes
                    // User.Premium, the expiry that User.IsPremium compares with the current time.
                    var user = new User(
                                (string)resobj["idUser"],
                                (string)resobj["email"],
                                DateTime.Parse((string)resobj["birthdate"]),
                                (string)resobj["firstName"],
                                (string)resobj["lastName"],
                                (string)resobj["telNum"],
                                (string)resobj["language"],
                                DateTime.Parse((string)resobj["premiumLT4F"])
                        );

                    // The user is saved locally before it is returned, so callers reading the
                    // database after a successful login see the same data.
                    ServiceProvider.Instance.Database.UpdateUser(user);

                    return user;
                }

                return null;
            }
        }


        /// <summary>
        /// Returns the reply body unchanged, whatever the HTTP status. Callers must parse it
        /// themselves. Exceptions are not caught here.
        /// </summary>
        public async Task<string> Register(string email, string password, string firstName, string lastName, string birthdate, string language, string telNum)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.BaseAddress = new Uri("https://seldetor.example/");

                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("email", email),
                    new KeyValuePair<string, string>("password", password),
                    new KeyValuePair<string, string>("firstName", firstName),
                    new KeyValuePair<string, string>("lastName", lastName),
                    new KeyValuePair<string, string>("birthDate", birthdate),
                    new KeyValuePair<string, string>("language", language),
                    new KeyValuePair<string, string>("telNum", telNum)
                });

                var result = await httpClient.PostAsync("ws_api.php?mode=LTFRRegister", content);

                string resultContent = result.Content.ReadAsStringAsync().Result;

                return resultContent;
            }
        }


        /// <summary>
        /// True only when the reply parses and its "ok" is true. A network error, a non-JSON body
        /// or a missing "ok" all give false, so the caller can't tell a refusal from a failure.
        /// </summary>
        public async Task<bool> ResetPassword(string email)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri("https://seldetor.example/");

                    var content = new FormUrlEncodedContent(new[]
                    {
                    new KeyValuePair<string, string>("email", email),
                });

                    var result = await httpClient.PostAsync("ws_api.php?mode=LTFRResetPassword", content);

                    string resultContent = result.Content.ReadAsStringAsync().Result;

                    JObject json = JObject.Parse(resultContent);

                    return (bool)json["ok"];
                }
            }
            catch (Exception e)
            {
                return false;
            }



        }



        /// <summary>
        /// Returns the server's raw reply text. On any exception it returns a locally built JSON
        /// string instead.
        /// </summary>
        public async Task<string> EditAccountInfos(string idUser, string password, string firstName, string lastName, string birthdate, string telNum)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri("https://seldetor.example/");

                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("idUser", idUser),
                        new KeyValuePair<string, string>("password", password),
                        new KeyValuePair<string, string>("firstName", firstName),
                        new KeyValuePair<string, string>("lastName", lastName),
                        new KeyValuePair<string, string>("birthdate", birthdate),
                        new KeyValuePair<string, string>("telNum", telNum),
                    });

                    var result = await httpClient.PostAsync("ws_api.php?mode=LTFREditAccountInfos", content);

                    string resultContent = result.Content.ReadAsStringAsync().Result;

                    return resultContent;
                }
            }
            catch (Exception)
            {
                // The fallback has the same "ok" and "error" keys as a JSON reply, so callers can
                // handle it the same way and recognise the "connectivity" error.
                return "{\"ok\" : false, \"error\" : \"connectivity\"}";
            }
        }



        /// <summary>
        /// Follows the same pattern as EditAccountInfos: the raw reply on success and the same
        /// connectivity JSON on any exception.
        /// </summary>
        public async Task<string> EditPassword(string idUser, string oldPassword, string newPassword)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri("https://seldetor.example/");

                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("idUser", idUser),
                        new KeyValuePair<string, string>("oldPassword", oldPassword),
                        new KeyValuePair<string, string>("newPassword", newPassword),
                    });

                    var result = await httpClient.PostAsync("ws_api.php?mode=LTFREditPassword", content);

                    string resultContent = result.Content.ReadAsStringAsync().Result;

                    return resultContent;
                }
            }
            catch (Exception)
            {
                return "{\"ok\" : false, \"error\" : \"connectivity\"}";
            }
        }


        /// <summary>
        /// Reports only the server's "ok" flag. The local database is left unchanged here.
        /// </summary>
        public async Task<bool> DeleteAccount(string idUser, string password)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri("https://seldetor.example/");

                    var content = new FormUrlEncodedContent(new[]
                    {
                    new KeyValuePair<string, string>("idUser", idUser),
                    new KeyValuePair<string, string>("password", password),
                });

                    var result = await httpClient.PostAsync("ws_api.php?mode=LTFRDeleteAccount", content);

                    string resultContent = result.Content.ReadAsStringAsync().Result;

                    JObject json = JObject.Parse(resultContent);

                    return (bool)json["ok"];
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }



        /// <summary>
        /// Returns the server's "ok" flag for the address. Because any failure also yields false, a
        /// network error reads the same as a negative answer.
        /// </summary>
        public async Task<bool> CheckEmail(string email)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri("https://seldetor.example/");

                    var content = new FormUrlEncodedContent(new[]
                    {
                    new KeyValuePair<string, string>("email", email),
                });

                    var result = await httpClient.PostAsync("ws_api.php?mode=LTFRTestEmail", content);

                    string resultContent = result.Content.ReadAsStringAsync().Result;

                    JObject json = JObject.Parse(resultContent);

                    return (bool)json["ok"];
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }






        /// <summary>
        /// Reports a purchase to the server. When "ok" is true, it stores a copy of the user whose
        /// Premium becomes the returned endDate. Any failure, including an unparsable endDate,
        /// returns false and leaves the database unchanged.
        /// </summary>
        public async Task<bool> SubscriptionBought(User user, string purchaseId, string purchaseToken, string productId, DateTime transactionDate, string platform)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri("https://seldetor.example/");

                    var content = new FormUrlEncodedContent(new[]
                    {
                    new KeyValuePair<string, string>("idUser", user.IdUser),
                    new KeyValuePair<string, string>("purchaseId", purchaseId == null ? "null" : purchaseId),
                    new KeyValuePair<string, string>("purchaseToken", purchaseToken),
                    new KeyValuePair<string, string>("productId", productId),
                    new KeyValuePair<string, string>("transactionDate", transactionDate.Year + "-" + transactionDate.Month + "-" + transactionDate.Day + " " + transactionDate.Hour + ":" + transactionDate.Minute + ":" + transactionDate.Second),
                    new KeyValuePair<string, string>("platform", platform),
                    });

                    var result = await httpClient.PostAsync("ws_api.php?mode=LTFFSubscriptionBought", content);

                    string resultContent = result.Content.ReadAsStringAsync().Result;

                    JObject resobj = JObject.Parse(resultContent);

                    if ((bool)resobj["ok"])
                    {
                        if ((bool)resobj["ok"])
                        {
                            // A new User is built instead of changing the one passed in, so the
                            // caller's object keeps its old Premium value.
                            var newUser = new User(
                                    user.IdUser,
                                    user.Email,
                                    user.BirthDate,
                                    user.FirstName,
                                    user.LastName,
                                    user.TelNum,
                                    user.Language,
                                    DateTime.Parse((string)resobj["endDate"])
                                  );

                            ServiceProvider.Instance.Database.UpdateUser(newUser);

                            return true;
                        }
                    }                                                

                    // Reached when "ok" is false. The database is not touched.
                    return false;
                }
            }
            catch (Exception e)
            {                
                return false;
            }
        }
    }
}
