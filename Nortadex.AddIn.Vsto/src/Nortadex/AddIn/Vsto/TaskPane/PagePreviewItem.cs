using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Nortadex.AddIn.Vsto.TaskPane
{
    /// <summary>
    /// One page of the previewed document in the pane; its image arrives after the page is listed,
    /// so the bindings are told when Image and IsLoading change.
    /// </summary>
    public class PagePreviewItem : INotifyPropertyChanged
    {
        private BitmapSource _image;
        private bool _isLoading = true;

        public string DocumentId { get; set; }
        public int PageNumber { get; set; }

        public BitmapSource Image
        {
            get => _image;
            set { _image = value; OnPropertyChanged(); }
        }

        /// <summary>True until the page image has come (or failed to).</summary>
        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
