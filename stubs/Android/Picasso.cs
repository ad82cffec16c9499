// Stand-in for Square's Picasso image loader: fetches the image over HTTP and puts it into the
// ImageView (shown on the device as an image of N bytes); a failed load leaves the view as it was.
using System;
using System.Net.Http;
using Android.Content;
using Android.Widget;

namespace Square.Picasso
{
    public class Picasso
    {
        internal static readonly HttpClient Http = new HttpClient();

        public static Picasso With(Context context) => new Picasso();

        public RequestCreator Load(string path) => new RequestCreator(path);
    }

    public class RequestCreator
    {
        readonly string _path;

        internal RequestCreator(string path)
        {
            _path = path;
        }

        public RequestCreator Fit() => this;

        public RequestCreator CenterInside() => this;

        public async void Into(ImageView target)
        {
            try
            {
                target.Image = "image of " + (await Picasso.Http.GetByteArrayAsync(_path)).Length + " bytes";
            }
            catch (Exception)
            {
            }
        }
    }
}
