/*
 * Holds the find-bar state for one editor: visibility, search text and case setting, each raising
 * PropertyChanged for binding. Search runs on that editor, starting from the current selection,
 * and shows a message when nothing is found.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace SmarTTY.GUI.Backend
{

    public class TextSearcher : INotifyPropertyChanged
    {
        readonly CodeEditor _Editor;
        public TextSearcher(CodeEditor editor)
        {
            _Editor = editor;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool _IsVisible;
        public bool IsVisible
        {
            get => _IsVisible;
            set
            {
                _IsVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }
        private string _SearchedText;
        public string SearchedText
        {
            get => _SearchedText;
            set
            {
                _SearchedText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchedText)));
            }
        }
        private bool _CaseSensitive;
        public bool CaseSensitive
        {
            get => _CaseSensitive;
            set
            {
                _CaseSensitive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CaseSensitive)));
            }
        }

        public void Search(bool up)
        {
            try
            {
                var term = _Editor;
                // Without a valid anchor the search starts at the document's beginning.
                var start = new TextDocument.TextPosition(0, 0);
                if (term.SelectionAnchor.IsValid)
                    start = term.SelectionAnchor;

                // Searching up starts at the earlier end of the selection and searching down at
                // the later end. Example: anchor (3,5) and cursor (3,9) start an upward search at
                // (3,5) and a downward one at (3,9).
                if (up)
                {
                    if (term.SelectionCursor.IsValid && term.SelectionCursor < start)
                        start = term.SelectionCursor;
                }
                else
                {
                    if (term.SelectionCursor.IsValid && term.SelectionCursor > start)
                        start = term.SelectionCursor;
                }


                if (!term.FindText(start, SearchedText, up, !this.CaseSensitive, true, ReadonlyTextBrowser.SearchOption2.ExtendToEnd).IsValid)
                    MessageBoxes.Info("Cannot find \"" + this.SearchedText + "\"");
            }
            catch (Exception e)
            {
                // Any exception from the search is shown to the user rather than propagated.
                MessageBoxes.Exception(e);
            }
        }

        public void Activate()
        {
            // Setting false then true raises two notifications even if the bar is already visible,
            // so bound views react to every activation.
            IsVisible = false;
            IsVisible = true;
        }

        public void Hide()
        {
            IsVisible = false;
        }
    }

}
