/*
 * Static helpers that show a string, a list or a dictionary in a Windows Forms message box, with a
 * null caption shown as empty.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace TallaNix
    {
    public static class MessageBoxUtils
        {
        public static void Show(string pValue, string pCaption)
            {
            MessageBox.Show(pValue, pCaption ?? "");
            }
        public static void ShowList(IList pList, string pCaption)
            {
            // A null list shows no box at all, while an empty list shows a box with empty text;
            // null items are left out.
            if (pList != null)
                {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (object item in pList)
                    {
                    if (item != null) sb.AppendLine(item.ToString());
                    }
                MessageBox.Show(sb.ToString(), pCaption ?? "");
                }
            }
        public static void ShowDictionary(IDictionary pDictionary, string pCaption)
            {
            if (pDictionary != null)
                {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (DictionaryEntry item in pDictionary)
                    {
                    if (item.Value != null)
                        {
                        // Keys are left-aligned in 80 characters and values right-aligned in 30,
                        // and entries with a null value are skipped; longer text is padded by
                        // nothing and not cut.
                        sb.AppendLine(String.Format("{0,-80} {1,30}", item.Key, item.Value));
                        }
                    }
                MessageBox.Show(sb.ToString(), pCaption ?? "");
                }
            }
        }
    }
