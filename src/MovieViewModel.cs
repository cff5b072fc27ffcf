/*
 * Represents one movie as shown in the list, with a poster, a name, two description lines and a
 * public ID field the main page uses to find the movie's indices. Each property setter raises
 * PropertyChanged only when the new value differs from the stored one, so bound controls refresh
 * only on real changes. ID is a plain field and raises nothing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace My_MovieDB
{
    public class MovieViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Property Custom Logic
        BitmapImage poster;
        /// <summary>
        /// A plain field, so changing it notifies no binding. ContextMenu_Loaded reads it to look
        /// up the movie's indices.
        /// </summary>
        public string ID;
        string name;
        string descLine1;
        string descLine2;
        public BitmapImage Poster
        {
            get
            {
                return poster;
            }
            set
            {
                // Compares by reference, so assigning a new BitmapImage object notifies even when
                // it shows the same picture.
                if (value != poster)
                {
                    poster = value;
                    NotifyPropertyChanged("Poster");
                }
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                // For strings, != compares the text by value, so assigning equal text raises
                // nothing.
                if (value != name)
                {
                    name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public string DescLine1
        {
            get
            {
                return descLine1;
            }
            set
            {
                if (value != descLine1)
                {
                    descLine1 = value;
                    NotifyPropertyChanged("DescLine1");
                }
            }
        }

        public string DescLine2
        {
            get
            {
                return descLine2;
            }
            set
            {
                if (value != descLine2)
                {
                    descLine2 = value;
                    NotifyPropertyChanged("DescLine2");
                }
            }
        }

        // NotifyPropertyChanged will raise the PropertyChanged event passing the
        // source property that is being updated.
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying the event into a local before the null check means the check and the call
            // use the same handler list.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
