/*
 * Provides the list rows for a bookmark picker that sits inside an AlertDialog. Every row is bound
 * to one BookmarkInfo taken from an ObservableCollection shared with the caller. Edits to the
 * description are written straight back to that item. A delete removes the item from the shared
 * collection after the user confirms. A select marks the item and closes the dialog passed in at
 * construction.
 */
using System.Collections.ObjectModel;
using Android.App;
using Android.Text;
using Android.Views;
using Android.Widget;
using Zenlanor.Items;
using Android.Support.V7.App;
using Android.Content;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace Zenlanor.Adapter
{
    internal class BookmarkListAdapter : BaseAdapter<BookmarkInfo>
    {
        private readonly ObservableCollection<BookmarkInfo> _items;
        private Activity _context;
        private readonly AlertDialog _dialog;

        public BookmarkListAdapter(Activity context, ObservableCollection<BookmarkInfo> items, AlertDialog dialog)
        {
            _context = context;
            _dialog = dialog;
            _items = items;
        }

        public override long GetItemId(int position)
        {
            // The id is just the position, so after a delete each later row's id shifts down by
            // one.
            return position;
        }

        public override BookmarkInfo this[int position] => _items[position];

        public override int Count => _items.Count;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var currItem = _items[position];
            // A fresh row is inflated on every call and convertView is ignored, so event handlers
            // are never attached twice to a recycled view.
            var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.BookmarkListItem, parent, false);
            // If we manipulate convertView, we get duplicates and items are freaking out!

            var bookmarkCode = view.FindViewById<TextView>(Resource.Id.Bookmark_Code);
            bookmarkCode.Text = currItem.Code;

            var bookmarkDescription = view.FindViewById<EditText>(Resource.Id.Bookmark_Description);
            bookmarkDescription.Text = currItem.Description;
            // The handler captures this row's item, so each keystroke updates the model directly
            // and no save step is needed.
            bookmarkDescription.AfterTextChanged += (sender, args) =>
            {
                currItem.Description = bookmarkDescription.Text;
            };

            var bookmarkBtnDelete = view.FindViewById<ImageButton>(Resource.Id.Bookmark_btnDelete);
            bookmarkBtnDelete.Click += (sender, args) =>
            {    
                var builder = new AlertDialog.Builder(_context);
                builder.SetCancelable(false);
                builder.SetTitle("Delete?");
                builder.SetMessage("Do you want to delete this bookmark from the bookmark list?");
                builder.SetPositiveButton("Yes", (s, e) => 
                {
                    // The item is removed from the caller's collection itself, and
                    // NotifyDataSetChanged is then needed to redraw the list without it.
                    _items.Remove(currItem);
                    NotifyDataSetChanged();
                });
                builder.SetNegativeButton("No", (s, e) => {});
                builder.Create().Show();
            };

            var bookmarkBtnSelect = view.FindViewById<ImageButton>(Resource.Id.Bookmark_btnSelect);
            bookmarkBtnSelect.Click += (sender, args) =>
            {
                // The dialog is closed right after IsSelected is set, so the flag is already on
                // the item once the dialog is gone.
                currItem.IsSelected = true;
                _dialog.Dismiss();
            };

            return view;
        }
    }
}
