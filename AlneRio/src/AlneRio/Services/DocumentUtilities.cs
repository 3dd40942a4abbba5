/*
 * Saves every open document that has unsaved changes, one at a time. A failure on one document is
 * traced and the rest are still saved.
 */
using System;

using EnvDTE;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace AlneRio.Services
{
	public class DocumentUtilities
	{
        public static void SaveDocuments(DTE dte)
        {
            Documents documents = dte.Documents;
            int count = documents.Count;
            // The count is read once and items are fetched by 1-based index, as the COM Documents
            // collection numbers them.
            for (int i = 0; i < count; i++)
            {
                Document document = null;
                try
                {
                    document = documents.Item(i + 1);
                    if (document != null && !document.Saved)
                    {
                        document.Save(null);
                    }
                }
                catch (InvalidCastException ex)
                // Odd
                {
                    Trace.WriteLine(ex);
                }                
                catch (COMException ex)
                // In VS it's possible to have multiple instances of a file open.
                // Trying to save two of the same document throws E_FAIL.
                // Alternatively this can happen on some /Virtual folder?
                {
                    // document is still null when Item itself threw, so only then is the whole
                    // exception traced instead of the name.
                    if (document != null)
                    {
                        Trace.WriteLine("Couldn't save document: " + getFullNameOrMessage(document));
                        Trace.WriteLine(ex.Message);
                    }
                    else Trace.WriteLine(ex);
                }              
            }
        }

        /// <summary>
        /// FullName can itself throw for such documents; the exception message is returned instead,
        /// so the trace line is still written.
        /// </summary>
        private static string getFullNameOrMessage(Document document)
        {
            try
            {
                return document.FullName;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
