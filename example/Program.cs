using System;
using System.Linq;
using MarkerDetection;

namespace Example
{
    class Program
    {
        // Usage: Example.exe IMAGE [useThumbnail] [barcode]
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Example.exe IMAGE [useThumbnail] [barcode]");
                return;
            }
            int useThumbnail = (args.Length > 1) ? int.Parse(args[1]) : 0;
            bool barcode = (args.Length > 2) && bool.Parse(args[2]);

            var markers = MarkerDetector.FindMarkers(args[0], useThumbnail, barcode);
            foreach (var marker in markers)
                Console.WriteLine("{0}: {1}", marker.Id, string.Join(" ", marker.Points.Select(p => "(" + p.X + ", " + p.Y + ")")));
            Console.WriteLine("{0} marker(s) found", markers.Count);
        }
    }
}
