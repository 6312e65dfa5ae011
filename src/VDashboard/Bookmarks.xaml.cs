/*
 * Edits an 18-slot bookmark list shown in the text boxes bookmark0 to bookmark17. Load, save and
 * reset each rebuild the list from the default JSON file first, sorted by index. Load and save
 * also pad it to 18 entries. The user JSON file holds only the slots whose URL differs from that
 * default baseline, so saving writes a diff and loading lays it over the defaults by slot
 * position. Reset deletes the user file, and every way of closing the window ends in the TrayApp
 * notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Newtonsoft.Json;

namespace VDashboard
{
    /// <summary>
    /// Interaction logic for Bookmarks.xaml
    /// </summary>
    public partial class Bookmarks : Window
    {
        /// <summary>
        /// JSON shape of one bookmark, which Newtonsoft fills by matching the public field names;
        /// index is the slot the entry belongs to, and for user-file entries it is used directly as
        /// a list position.
        /// </summary>
        protected class Bookmark
        {
            public int index;
            public string url;
            public string icon;
            public string title; 
        }

        /// <summary>
        /// Working copy that each handler clears and rebuilds from the files before use, so no
        /// state carries over between handlers.
        /// </summary>
        private List<Bookmark> bookmarks = new List<Bookmark>();
        /// <summary>
        /// Relative path, so it resolves against the process's current working directory; the file
        /// holds only slots whose URL differs from the defaults.
        /// </summary>
        private string userBookmarksFile = "v-user-bookmarks.json";
        /// <summary>
        /// Relative path to the read-only baseline; when it is missing, every slot starts with an
        /// empty URL.
        /// </summary>
        private string defaultBookmarksFile = "resources\\v-default-bookmarks.json";

        public Bookmarks()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs in a fixed order: load defaults, sort, pad, overlay user entries, then copy each
        /// URL into its text box. Any exception along the way skips the copy step and is shown in a
        /// message box.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                bookmarks.Clear();
                if (File.Exists(defaultBookmarksFile))
                {
                    // If the file holds the JSON literal null, DeserializeObject returns null and
                    // the foreach throws, which ends in the catch below.
                    var deserialized = JsonConvert.DeserializeObject<List<Bookmark>>(File.ReadAllText(defaultBookmarksFile));
                    foreach (var bookmark in deserialized)
                    {
                        bookmarks.Add(bookmark);
                    }
                }

                // Sorting makes list position match index when the default file uses 0, 1, 2 and
                // so on without gaps; with indexes 0 and 2 only, position 1 holds the index-2
                // entry.
                bookmarks.Sort((Bookmark x, Bookmark y) =>
                {
                    return x.index.CompareTo(y.index);
                });

                // Padding guarantees at least 18 entries so the slot lookups below stay in range,
                // and each pad takes its position as its index. Example: 3 defaults get pads with
                // indexes 3 to 17 and empty URLs.
                while (bookmarks.Count < 18)
                {
                    bookmarks.Add(new Bookmark { index = bookmarks.Count, url = "" });
                }

                if (File.Exists(userBookmarksFile))
                {
                    var customBookmarks = JsonConvert.DeserializeObject<List<Bookmark>>(File.ReadAllText(userBookmarksFile));
                    foreach (var customBookmark in customBookmarks)
                    {
                        // Skips a user entry that matches an existing entry's index and URL;
                        // otherwise it replaces by position, so an index outside 0 to Count-1
                        // throws and aborts the load. Example: default slot 1 is "a", so user
                        // entry {index 1, url "b"} finds no match and replaces slot 1.
                        if (null == bookmarks.Find((Bookmark testBookmark) => testBookmark.index == customBookmark.index && testBookmark.url == customBookmark.url))
                        {
                            bookmarks[customBookmark.index] = customBookmark;
                        }
                    }
                }

                // Count is at least 18 after padding, so every guard in this block holds and all
                // 18 boxes are filled; default entries past position 17 are never shown.
                if (bookmarks.Count > 0)
                {
                    if (bookmarks.Count > 0)
                    {
                        bookmark0.Text = bookmarks[0].url;
                    }

                    if (bookmarks.Count > 1)
                    {
                        bookmark1.Text = bookmarks[1].url;
                    }

                    if (bookmarks.Count > 2)
                    {
                        bookmark2.Text = bookmarks[2].url;
                    }

                    if (bookmarks.Count > 3)
                    {
                        bookmark3.Text = bookmarks[3].url;
                    }

                    if (bookmarks.Count > 4)
                    {
                        bookmark4.Text = bookmarks[4].url;
                    }

                    if (bookmarks.Count > 5)
                    {
                        bookmark5.Text = bookmarks[5].url;
                    }

                    if (bookmarks.Count > 6)
                    {
                        bookmark6.Text = bookmarks[6].url;
                    }

                    if (bookmarks.Count > 7)
                    {
                        bookmark7.Text = bookmarks[7].url;
                    }

                    if (bookmarks.Count > 8)
                    {
                        bookmark8.Text = bookmarks[8].url;
                    }

                    if (bookmarks.Count > 9)
                    {
                        bookmark9.Text = bookmarks[9].url;
                    }

                    if (bookmarks.Count > 10)
                    {
                        bookmark10.Text = bookmarks[10].url;
                    }

                    if (bookmarks.Count > 11)
                    {
                        bookmark11.Text = bookmarks[11].url;
                    }

                    if (bookmarks.Count > 12)
                    {
                        bookmark12.Text = bookmarks[12].url;
                    }

                    if (bookmarks.Count > 13)
                    {
                        bookmark13.Text = bookmarks[13].url;
                    }

                    if (bookmarks.Count > 14)
                    {
                        bookmark14.Text = bookmarks[14].url;
                    }

                    if (bookmarks.Count > 15)
                    {
                        bookmark15.Text = bookmarks[15].url;
                    }

                    if (bookmarks.Count > 16)
                    {
                        bookmark16.Text = bookmarks[16].url;
                    }

                    if (bookmarks.Count > 17)
                    {
                        bookmark17.Text = bookmarks[17].url;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load bookmarks: " + ex.Message);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Runs on every close path, including Cancel, Save, Reset and the title bar, because each
        /// of them ends in Close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TrayApp.OnBookmarksWindowClose();
        }

        /// <summary>
        /// Rebuilds the same padded default baseline as Window_Loaded and compares each box to it.
        /// It writes only the differing slots to the user file, with title set to the box text and
        /// icon left unset. The file is overwritten in full, so a slot that was customized before
        /// but now matches the default drops out.
        /// </summary>
        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bookmarks.Clear();
                if (File.Exists(defaultBookmarksFile))
                {
                    var deserialized = JsonConvert.DeserializeObject<List<Bookmark>>(File.ReadAllText(defaultBookmarksFile));
                    foreach (var bookmark in deserialized)
                    {
                        bookmarks.Add(bookmark);
                    }
                }

                bookmarks.Sort((Bookmark x, Bookmark y) =>
                {
                    return x.index.CompareTo(y.index);
                });

                while (bookmarks.Count < 18)
                {
                    bookmarks.Add(new Bookmark { index = bookmarks.Count, url = "" });
                }

                // Example: default slot 2 is "a". If the box reads "a", nothing is stored; if it
                // reads "b", {index 2, url "b"} is stored. If the box is cleared, an entry with
                // url "" is stored, so the next load shows an empty slot instead of the default.
                List<Bookmark> newBookmarks = new List<Bookmark>();

                if (bookmark0.Text != bookmarks[0].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 0,
                        url = bookmark0.Text,
                        title = bookmark0.Text
                    });
                }

                if (bookmark1.Text != bookmarks[1].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 1,
                        url = bookmark1.Text,
                        title = bookmark1.Text
                    });
                }

                if (bookmark2.Text != bookmarks[2].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 2,
                        url = bookmark2.Text,
                        title = bookmark2.Text
                    });
                }

                if (bookmark3.Text != bookmarks[3].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 3,
                        url = bookmark3.Text,
                        title = bookmark3.Text
                    });
                }

                if (bookmark4.Text != bookmarks[4].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 4,
                        url = bookmark4.Text,
                        title = bookmark4.Text
                    });
                }

                if (bookmark5.Text != bookmarks[5].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 5,
                        url = bookmark5.Text,
                        title = bookmark5.Text
                    });
                }

                if (bookmark6.Text != bookmarks[6].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 6,
                        url = bookmark6.Text,
                        title = bookmark6.Text
                    });
                }

                if (bookmark7.Text != bookmarks[7].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 7,
                        url = bookmark7.Text,
                        title = bookmark7.Text
                    });
                }

                if (bookmark8.Text != bookmarks[8].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 8,
                        url = bookmark8.Text,
                        title = bookmark8.Text
                    });
                }

                if (bookmark9.Text != bookmarks[9].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 9,
                        url = bookmark9.Text,
                        title = bookmark9.Text
                    });
                }

                if (bookmark10.Text != bookmarks[10].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 10,
                        url = bookmark10.Text,
                        title = bookmark10.Text
                    });
                }

                if (bookmark11.Text != bookmarks[11].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 11,
                        url = bookmark11.Text,
                        title = bookmark11.Text
                    });
                }

                if (bookmark12.Text != bookmarks[12].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 12,
                        url = bookmark12.Text,
                        title = bookmark12.Text
                    });
                }

                if (bookmark13.Text != bookmarks[13].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 13,
                        url = bookmark13.Text,
                        title = bookmark13.Text
                    });
                }

                if (bookmark14.Text != bookmarks[14].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 14,
                        url = bookmark14.Text,
                        title = bookmark14.Text
                    });
                }

                if (bookmark15.Text != bookmarks[15].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 15,
                        url = bookmark15.Text,
                        title = bookmark15.Text
                    });
                }

                if (bookmark16.Text != bookmarks[16].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 16,
                        url = bookmark16.Text,
                        title = bookmark16.Text
                    });
                }

                if (bookmark17.Text != bookmarks[17].url)
                {
                    newBookmarks.Add(new Bookmark
                    {
                        index = 17,
                        url = bookmark17.Text,
                        title = bookmark17.Text
                    });
                }

                // The window closes only after a successful write; on an error the message box
                // appears and the window stays open with the edits intact.
                File.WriteAllText(userBookmarksFile, JsonConvert.SerializeObject(newBookmarks, Newtonsoft.Json.Formatting.Indented));

                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save bookmarks: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the user file, then copies the sorted defaults into the boxes before closing, so
        /// the next load shows defaults only. If the delete succeeds but the default file fails to
        /// parse, the user file is already gone.
        /// </summary>
        private void resetButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bookmarks.Clear();

                if (File.Exists(userBookmarksFile))
                {
                    File.Delete(userBookmarksFile);
                }

                if (File.Exists(defaultBookmarksFile))
                {
                    var deserialized = JsonConvert.DeserializeObject<List<Bookmark>>(File.ReadAllText(defaultBookmarksFile));
                    foreach (var bookmark in deserialized)
                    {
                        bookmarks.Add(bookmark);
                    }
                }

                bookmarks.Sort((Bookmark x, Bookmark y) =>
                {
                    return x.index.CompareTo(y.index);
                });

                // There is no padding here, so these guards decide which boxes change: with 5
                // default entries only boxes 0 to 4 are set and the rest keep their text. Position
                // i holds the i-th entry in sorted index order, not necessarily index i.
                if (bookmarks.Count > 0)
                {
                    if (bookmarks.Count > 0)
                    {
                        bookmark0.Text = bookmarks[0].url;
                    }

                    if (bookmarks.Count > 1)
                    {
                        bookmark1.Text = bookmarks[1].url;
                    }

                    if (bookmarks.Count > 2)
                    {
                        bookmark2.Text = bookmarks[2].url;
                    }

                    if (bookmarks.Count > 3)
                    {
                        bookmark3.Text = bookmarks[3].url;
                    }

                    if (bookmarks.Count > 4)
                    {
                        bookmark4.Text = bookmarks[4].url;
                    }

                    if (bookmarks.Count > 5)
                    {
                        bookmark5.Text = bookmarks[5].url;
                    }

                    if (bookmarks.Count > 6)
                    {
                        bookmark6.Text = bookmarks[6].url;
                    }

                    if (bookmarks.Count > 7)
                    {
                        bookmark7.Text = bookmarks[7].url;
                    }

                    if (bookmarks.Count > 8)
                    {
                        bookmark8.Text = bookmarks[8].url;
                    }

                    if (bookmarks.Count > 9)
                    {
                        bookmark9.Text = bookmarks[9].url;
                    }

                    if (bookmarks.Count > 10)
                    {
                        bookmark10.Text = bookmarks[10].url;
                    }

                    if (bookmarks.Count > 11)
                    {
                        bookmark11.Text = bookmarks[11].url;
                    }

                    if (bookmarks.Count > 12)
                    {
                        bookmark12.Text = bookmarks[12].url;
                    }

                    if (bookmarks.Count > 13)
                    {
                        bookmark13.Text = bookmarks[13].url;
                    }

                    if (bookmarks.Count > 14)
                    {
                        bookmark14.Text = bookmarks[14].url;
                    }

                    if (bookmarks.Count > 15)
                    {
                        bookmark15.Text = bookmarks[15].url;
                    }

                    if (bookmarks.Count > 16)
                    {
                        bookmark16.Text = bookmarks[16].url;
                    }

                    if (bookmarks.Count > 17)
                    {
                        bookmark17.Text = bookmarks[17].url;
                    }
                }

                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save bookmarks: " + ex.Message);
            }
        }
    }
}
