/*
 * Checks the .db files in one directory and throws when the largest is bigger than a fixed byte
 * limit. Callers must handle the exception to block further writes.
 */
using System;
using System.IO;

using DataStorage.Controller;
using DataStorage.Schema;
using DataStorage.SharedObjects;

using DataVectorInterfaces;
using ZENVANIX.DataStorage_PCL;

namespace ZENVANIX.DataStorage
{
    public class DatabaseSizeEnforcer : ISizeEnforce
    {
        
        public DatabaseSizeEnforcer( string pathtoenforce)
        {
           
            _pathToEnforce = pathtoenforce;
           
        }

        public void EnforceSize()
        {


            long currentlylargest = 0;
            // Lists only the top level of the directory; GetFiles throws if the path does not
            // exist.
            string[] files = Directory.GetFiles(_pathToEnforce);
            foreach (string catalogue in files)
            {
                // Case-sensitive match, so a name ending ".DB" is ignored.
                if (catalogue.EndsWith(".db"))
                {
                    long dbcurrentSize = new FileInfo(catalogue).Length;
                    if (dbcurrentSize > currentlylargest) currentlylargest = dbcurrentSize;
                }
            }
            
            // Only the single largest file is compared, not the total size; with no .db files the
            // largest stays 0 and nothing is thrown.
            if (currentlylargest > (MAX_DB_ALLOWED_SIZE))
            {   
                throw new Exception("SQLiteException - Database full");
            }
        }
        #region Private
        
        private string _pathToEnforce;
        /// <summary>
        /// Limit in bytes, compared against FileInfo.Length.
        /// </summary>
        long MAX_DB_ALLOWED_SIZE = 4290000000;
        #endregion

    }
}
