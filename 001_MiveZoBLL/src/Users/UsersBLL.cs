/*
 * Reads and updates one user's row in SM_MANAGE_USERS_TB, matched by user name, and reports
 * failures through an out error message rather than by throwing. Each public method trims the user
 * id and rejects blank input before touching the database, then turns any exception from the query
 * into that message. ChangePassword first calls ValidatePassword, which checks the current
 * password against the stored one after decoding it through UserPasswordCryptography. It then
 * writes the newly encoded password together with the encryption flag. Values go into the SQL text
 * as quoted literals built by SqlQuote.
 */
using System;
using System.Data;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Users
{
    public sealed class UsersBLL : BLLBase
    {
        /// <summary>
        /// Returns null with errorMessage set when the id is blank, no row matches or the query
        /// throws; otherwise returns a profile with only the id and full name filled.
        /// </summary>
        public UserProfile GetProfile(string userId, out string errorMessage)
        {
            errorMessage = null;

            if (userId == null)
            {
                userId = "";
            }

            // Trimming before both the blank check and the query means " bob " looks up "bob".
            userId = userId.Trim();
            if (string.IsNullOrWhiteSpace(userId))
            {
                errorMessage = "User ID is required.";
                return null;
            }

            try
            {
                string query =
                    "SELECT UserName, FullName, NewPassword\r\n"
                    + "FROM SM_MANAGE_USERS_TB\r\n"
                    + "WHERE UserName = " + SqlQuote(userId) + "\r\n"
                    + "LIMIT 1";

                DataSet dataSet = m_objDatabaseUtils.GetRecords("Result", query);

                // A missing table and an empty table are both reported as not found.
                if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
                {
                    errorMessage = "User profile not found.";
                    return null;
                }

                DataRow row = dataSet.Tables[0].Rows[0];

                return new UserProfile
                {
                    UserId = ReadString(row, "UserName") ?? userId,
                    FullName = ReadString(row, "FullName") ?? "",
                };
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Fails with a message when the id or the name is blank after trimming; the name is stored
        /// trimmed.
        /// </summary>
        public bool UpdateFullName(string userId, string fullName, out string errorMessage)
        {
            errorMessage = null;

            if (userId == null)
            {
                userId = "";
            }

            userId = userId.Trim();
            if (fullName == null)
            {
                fullName = "";
            }

            fullName = fullName.Trim();

            if (string.IsNullOrWhiteSpace(userId))
            {
                errorMessage = "User ID is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(fullName))
            {
                errorMessage = "User name is required.";
                return false;
            }

            try
            {
                string updateQuery =
                    "UPDATE SM_MANAGE_USERS_TB\r\n"
                    + "SET FullName = " + SqlQuote(fullName) + "\r\n"
                    + "WHERE UserName = " + SqlQuote(userId);

                // The return value of ExceuteQuery alone decides success: false gets a generic
                // message, while an exception passes on its own message.
                bool updated = m_objDatabaseUtils.ExceuteQuery(updateQuery);
                if (!updated)
                {
                    errorMessage = "Failed to update user name.";
                }

                return updated;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The id, the blank new password and the minimum length are all checked before any
        /// database access; the current password is checked only after that.
        /// </summary>
        public bool ChangePassword(
            string userId,
            string currentPassword,
            string newPassword,
            out string errorMessage)
        {
            errorMessage = null;

            if (userId == null)
            {
                userId = "";
            }

            userId = userId.Trim();
            // Passwords are not trimmed, so surrounding spaces stay part of both the comparison
            // and the stored value.
            if (currentPassword == null)
            {
                currentPassword = "";
            }

            if (newPassword == null)
            {
                newPassword = "";
            }

            if (string.IsNullOrWhiteSpace(userId))
            {
                errorMessage = "User ID is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                errorMessage = "New password is required.";
                return false;
            }

            // The length counts characters of the untrimmed value, so "  ab" passes with 4.
            if (newPassword.Length < 4)
            {
                errorMessage = "New password must be at least 4 characters.";
                return false;
            }

            try
            {
                // ValidatePassword overwrites errorMessage, so its message, such as "Incorrect
                // password.", is what the caller sees.
                if (!ValidatePassword(userId, currentPassword, out errorMessage))
                {
                    return false;
                }

                string encryptedPassword = UserPasswordCryptography.EncryptPassword(newPassword);

                // The password and the flag are written in one statement, so the row never holds
                // encoded text without the flag that tells readers to decode it.
                string updateQuery =
                    "UPDATE SM_MANAGE_USERS_TB\r\n"
                    + "SET NewPassword = " + SqlQuote(encryptedPassword) + ",\r\n"
                    + "    Reserved1 = " + SqlQuote(UserPasswordCryptography.EncryptionFlag) + "\r\n"
                    + "WHERE UserName = " + SqlQuote(userId);

                bool updated = m_objDatabaseUtils.ExceuteQuery(updateQuery);
                if (!updated)
                {
                    errorMessage = "Failed to change password.";
                }

                return updated;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Succeeds only when a row exists and its decoded stored password equals the given one
        /// exactly, compared ordinally and with case.
        /// </summary>
        public bool ValidatePassword(string userId, string password, out string errorMessage)
        {
            errorMessage = null;

            if (userId == null)
            {
                userId = "";
            }

            userId = userId.Trim();
            if (password == null)
            {
                password = "";
            }

            if (string.IsNullOrWhiteSpace(userId))
            {
                errorMessage = "User ID is required.";
                return false;
            }

            try
            {
                string query =
                    "SELECT NewPassword, Reserved1\r\n"
                    + "FROM SM_MANAGE_USERS_TB\r\n"
                    + "WHERE UserName = " + SqlQuote(userId) + "\r\n"
                    + "LIMIT 1";

                DataSet dataSet = m_objDatabaseUtils.GetRecords("Result", query);

                if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
                {
                    errorMessage = "User not found.";
                    return false;
                }

                DataRow row = dataSet.Tables[0].Rows[0];
                // A NULL password column is read as empty; a NULL Reserved1 stays null, which
                // ResolveStoredPassword treats as not encoded.
                string storedPassword = ReadString(row, "NewPassword") ?? "";
                string reserved1 = ReadString(row, "Reserved1");

                string plainStored =
                    UserPasswordCryptography.ResolveStoredPassword(storedPassword, reserved1);

                // The comparison is made on the decoded text, so plain and encoded rows are
                // checked the same way.
                if (!string.Equals(plainStored, password, StringComparison.Ordinal))
                {
                    errorMessage = "Incorrect password.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns null both for a missing column and for DBNull, so callers can choose a default
        /// with ??; values that are present come back trimmed.
        /// </summary>
        private static string ReadString(DataRow row, string column)
        {
            if (!(row.Table.Columns.Contains(column)) || row[column] is DBNull)
            {
                return null;
            }

            return Convert.ToString(row[column])?.Trim();
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles each embedded quote, so it's becomes
        /// 'it''s'; null becomes ''.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
