/*
 * Keeps app-wide settings as static members that any page can read or change. It covers the
 * database location, per-service usernames, passwords and remember-me flags, login page
 * references, token and queue limits, and a SaveFunction delegate. There is no locking, so every
 * caller shares one copy. Credentials is the only member built lazily.
 */
using RalvoVo.Views;
using DNAParse;
using ElvoNo.CLM3D;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Http.Headers;

namespace RalvoVo
{
    //Intended to facilitate the sharing of AppSettings.settings values.
    public static class AppSettings
    {
        private static List<DNA_Credential> credentials;
        /// <summary>
        /// The getter never returns null: if null was stored, the next read replaces it with a new
        /// empty list.
        /// </summary>
        public static List<DNA_Credential> Credentials
        {
            get
            {
                if (credentials == null) { credentials = new List<DNA_Credential>(); }
                return credentials;
            }
            set
            {
                if (credentials == null) { credentials = new List<DNA_Credential>(); }
                // Whatever is passed in, including null, ends up stored.
                credentials = value;
            }
        }

        //Most recent Ancestry Login page created (each new one overwrites the old)
        public static AncestryLogin ancestryLoginPage { get; set; }
        //Most recent MH login page
        public static MHLogin mhLoginPage { get; set; }

        public static string DBFolder = String.Empty;
        public static string DBName = String.Empty;

        public static string DGUser = String.Empty;
        public static string DGPass = String.Empty;
        public static bool RememberMe = false;

        public static string AUsername = String.Empty;
        public static string APassword = String.Empty;
        public static bool ARememberMe = false;

        public static string MUsername = String.Empty;
        public static string MPassword = String.Empty;
        public static bool MRememberMe = false;

        public static string TUsername = String.Empty;
        public static string TPassword = String.Empty;
        public static bool TRememberMe = false;

        public static string FUsername = String.Empty;
        public static string FPassword = String.Empty;
        public static bool FRememberMe = false;

        public static string GUsername = String.Empty;
        public static string GPassword = String.Empty;
        public static string GKit = String.Empty;
        public static bool GRememberMe = false;

        public static string UserLevel = String.Empty;

        public static GFLocal GFLocal = null;

        public static string Token = String.Empty;

        /// <summary>
        /// Starts at 1, so the queue limit is one until something changes it.
        /// </summary>
        public static int MaxQueue = 1;
        public static bool CanSchedule = false;

        public static string Version = "0.0.0.0";
        public static string OS = "Unknown";

        //Override function to save settings
        public static SaveFunction SaveSettings;
        public static bool initDB = true;
    }

    /// <summary>
    /// A single company login; Credentials holds any number of these, with duplicates allowed.
    /// </summary>
    public class DNA_Credential
    {
        public string Company { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
