/*
 * Shows a string, list or dictionary in a message box, with a null caption shown as empty. The
 * list and dictionary methods build one text with a StringBuilder, one line per entry, and show no
 * box for a null collection.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;

namespace QUANOVAN.Soldario.WinForms
{
    public static class MessageBoxUtils
    {
        public static void Show(String pValue, String pCaption)
        {
            MessageBox.Show(pValue,pCaption ?? "");
        }

        public static void ShowList(IList pList, String pCaption)
        {
            if (pList != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var tItem in pList)
                {
                    // Null items add no line.
                    if (tItem != null) sb.AppendLine(tItem.ToString());
                }
                MessageBox.Show(sb.ToString(),pCaption ?? "");
            }
        }

        public static void ShowDictionary(IDictionary pDictionary, String pCaption)
        {
            if (pDictionary != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (DictionaryEntry tItem in pDictionary)
                {
                    // Entries with a null value are skipped even when the key is set.
                    if (tItem.Value != null)
                    {
                        // The key is left-aligned and padded to 80 characters, and the value is
                        // right-aligned in 30 characters.
                        sb.AppendLine(String.Format("{0,-80} {1,30}", tItem.Key, tItem.Value));    
                    }

                }
                MessageBox.Show(sb.ToString(), pCaption ?? "");
            }
        }
    }
}
