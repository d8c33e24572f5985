/*
 * Finds square markers in an image and reads an identifier from each, either an Aztec barcode via
 * ZXing or a code decoded by Marker.GetMarkerId. A frame is made grayscale and adaptively
 * thresholded, and its long contours are reduced to convex quadrilaterals. Near-duplicate
 * quadrilaterals are pruned, and each survivor is warped to a fixed-size square and decoded.
 * Markers whose Id has already been found are dropped. The file-name overload loads the image
 * full-size or as a thumbnail, with fallbacks, and returns an empty list when every attempt
 * throws.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Collections.Generic;

using Emgu.CV;
using Emgu.CV.Structure;
using ZXing;
using ZXing.Common;
using TurboJpegWrapper;
using Microsoft.WindowsAPICodePack.Shell;

namespace MarkerDetection
{
    public class MarkerDetector
    {
        static float minContourLengthAllowed;
        /// <summary>
        /// Size of the square each candidate is warped to before Marker.GetMarkerId reads it;
        /// barcodeSize plays the same role for ZXing.
        /// </summary>
        static Size arucoSize;
        static Size barcodeSize;
        /// <summary>
        /// One reader shared by all calls, configured once in the static constructor.
        /// </summary>
        static IBarcodeReader reader;

        static MarkerDetector()
        {
            minContourLengthAllowed = 100;
            arucoSize    = new Size(100, 100);
            barcodeSize  = new Size(256, 256);
            reader = new BarcodeReader();
            reader.Options.PossibleFormats = new List<BarcodeFormat>() {BarcodeFormat.AZTEC};
            // PureBarcode tells ZXing the image holds only the barcode, which fits here because
            // each warped image is cropped to the candidate's quadrilateral.
            reader.Options.PureBarcode = true;
            reader.Options.TryHarder = true;
        }

        /// <summary>
        /// A one-channel frame must be an Image&lt;Gray, byte&gt; and any other frame an
        /// Image&lt;Bgr, byte&gt;, or the casts below throw.
        /// </summary>
        public static List<Marker> FindMarkers(IImage frame, bool barcode, bool stopOnFirst=false)
        {
            Image<Gray, byte> grayscaleImage;

            // A one-channel frame is used as is and belongs to the caller, so only the converted
            // copy is disposed at the end.
            if (frame.NumberOfChannels == 1)
                grayscaleImage = (Image<Gray, byte>)frame;
            else
                grayscaleImage = PrepareImage((Image<Bgr, byte>)frame);

            Image<Gray, byte> thresholdedImg  = ThresholdImage(grayscaleImage);

            // The perimeter cutoff scales with image width using integer division. For example, at
            // 1200 px wide it is 80 for barcodes and 30 otherwise.
            int minPerimeter = (barcode)? grayscaleImage.Width/15 : grayscaleImage.Width/40;
            var allContours = FindContours(thresholdedImg, minPerimeter);
            thresholdedImg.Dispose();
         
            var filteredCandidates = FindCandidates(allContours);

            var detectedMarkers = RecognizeMarkers(grayscaleImage, filteredCandidates, barcode, stopOnFirst);
            if (frame.NumberOfChannels != 1)
                grayscaleImage.Dispose();
            return detectedMarkers;
        }

        /// <summary>
        /// useThumbnail 0 decodes the whole file, 1 uses the large shell thumbnail, and any other
        /// value uses the extra-large one. All exceptions are swallowed.
        /// </summary>
        public static unsafe List<Marker> FindMarkers(string fileName, int useThumbnail, bool barcode, bool stopOnFirst=false)
        {
            var result = new List<Marker>();
            if(useThumbnail == 0)
            {                
                try {
                    // The half-resolution image from PyrDown is searched first, and the full image
                    // only when that finds nothing. Marker corners are therefore in half-size
                    // coordinates whenever the first pass succeeds.
                    using (var img = new Image<Gray, byte>(fileName))
                    using (var imgPyrDown = img.PyrDown()) {
                        result = FindMarkers(imgPyrDown, barcode, stopOnFirst);                    
                        if (result.Count == 0) {
                            result = FindMarkers(img, barcode, stopOnFirst);
                        }
                    }
                }
                catch
                {
                }
            }
            else
            {
                try {
                    Bitmap bmp;
                    if (useThumbnail == 1)
                        bmp = ShellFile.FromFilePath(fileName).Thumbnail.LargeBitmap;
                    else
                        bmp = ShellFile.FromFilePath(fileName).Thumbnail.ExtraLargeBitmap;
                    using (var img = new Image<Gray, byte>(bmp)) {    
                        result = MarkerDetector.FindMarkers(img, barcode, stopOnFirst);
                    }
                    
                    bmp.Dispose();
                }
                catch
                {
                    try {
                        // First fallback when the shell thumbnail fails: TurboJpeg decodes the
                        // file straight to grayscale, with 256 passed for useThumbnail 1 and 512
                        // otherwise.
                        var jpegDecompressor = new JpegDecompressor();
                        using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                        using (var ms = new MemoryStream((int)fileStream.Length)) {
                            fileStream.CopyTo(ms);
                            // GetBuffer exposes the stream's whole backing array, so ms.Length,
                            // not the array size, is passed as the data length while the array is
                            // pinned.
                            fixed (byte* ptr = ms.GetBuffer())
                            {
                                using (var img = jpegDecompressor.Decompress((IntPtr)ptr, (ulong)ms.Length, TJPixelFormats.TJPF_GRAY, TJFlags.FASTDCT,
                                    (useThumbnail==1) ? 256:512))
                                {
                                    result = MarkerDetector.FindMarkers(img, barcode, stopOnFirst);
                                }
                            }
                        }
                    }
                    catch {
                        try {
                            // Last fallback: System.Drawing decodes the file and scales it to fit
                            // within 512x512, keeping its aspect ratio.
                            var bmp = Thumbnail.GetThumbnailImage(fileName, new Size(512, 512));
                            using (var img = new Image<Gray, byte>(bmp)) {    
                                result = MarkerDetector.FindMarkers(img, barcode, stopOnFirst);
                            } 
                            bmp.Dispose();
                        } catch {
                        }
                    }
                }
            }
            return result;
        }

        public static string FindFirstMarker(string fileName, int useThumbnail, bool barcode)
        {
            // stopOnFirst is true, so detection stops after the first accepted marker. An empty
            // string is returned both when none is found and when the file cannot be read.
            var result = MarkerDetector.FindMarkers(fileName, useThumbnail, barcode, true);
            if (result.Count > 0)
            {
                return result[0].Id;
            }
            else
            {
                return "";
            }
        }


        static Image<Gray, byte> PrepareImage(Image<Bgr, byte> frame)
        {            
            return frame.Convert<Gray, byte>();
        }

        static Image<Gray, byte> ThresholdImage(Image<Gray, byte> grayscaleImage)
        {            
            // Gaussian adaptive threshold over a 25-px block with offset 7, inverted. Pixels
            // darker than the local weighted mean minus 7 become 255, so dark marker borders
            // become the foreground that contour finding traces.
            return grayscaleImage.ThresholdAdaptive(new Gray(255), 
                    Emgu.CV.CvEnum.ADAPTIVE_THRESHOLD_TYPE.CV_ADAPTIVE_THRESH_GAUSSIAN_C, 
                    Emgu.CV.CvEnum.THRESH.CV_THRESH_BINARY_INV, 25, new Gray(7));
        }

        static List<Contour<Point>> FindContours(Image<Gray, byte> thresholded, int minPerimeter)
        {
            var allContours = new List<Contour<Point>>();

            // RETR_LIST returns every contour as a flat chain walked through HNext.
            // CHAIN_APPROX_NONE keeps every boundary point, so Perimeter measures the full
            // outline.
            for (Contour<Point> contours = thresholded.FindContours(Emgu.CV.CvEnum.CHAIN_APPROX_METHOD.CV_CHAIN_APPROX_NONE, Emgu.CV.CvEnum.RETR_TYPE.CV_RETR_LIST); contours != null; contours = contours.HNext)
            {
                if (contours.Perimeter > minPerimeter)
                    allContours.Add(contours);
            }

            return allContours;
        }

        private static List<Marker> FindCandidates(List<Contour<Point>> contours)
        {
            var candidates = new List<Marker>();

            foreach (Contour<Point> contour in contours)
            {
                // The approximation tolerance is 5% of the perimeter. For example, a contour with
                // a perimeter of 200 px may deviate by up to 10 px.
                double epsilon = contour.Perimeter * 0.05;
                Contour<Point> approx = contour.ApproxPoly(epsilon);
                List<Point> approxPoints = approx.ToList();                               
                if (approxPoints.Count != 4)
                    continue; // Only four points are needed for candidate-quadrangle
                if (!approx.Convex)
                    continue; // Only convex polygons are allowed

                // Starts at MaxValue so the first side always sets the minimum.
                float minContourLength = float.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    var diff = new PointF(approxPoints[i].X - approxPoints[(i + 1) % 4].X,
                        approxPoints[i].Y - approxPoints[(i + 1) % 4].Y);
                    // The length is squared, so minContourLengthAllowed = 100 means the
                    // shortest side must be at least 10 px.
                    float lengthSquared = diff.X * diff.X + diff.Y * diff.Y;
                    minContourLength = Math.Min(minContourLength, lengthSquared);
                }
                // Squared length of the shortest side must reach the minimum
                if (minContourLength < minContourLengthAllowed)
                    continue;

                // Corners in the image   
                var points= new List<System.Drawing.Vector2>();
                foreach (var pt in approxPoints)
                    points.Add(pt.ToVector2());

                // The sign of this cross product gives the winding of the first three corners.
                // Swapping corners 1 and 3 when it is negative gives every candidate the same
                // winding, which both the corner-by-corner distance test and the mapping onto the
                // canonical square rely on.
                var dx1 = points[1] - points[0];
                var dx2 = points[2] - points[0];
                double crossProduct = dx1.X * dx2.Y - dx1.Y * dx2.X;
                if (crossProduct < 0.0)
                {
                    var tmp = points[1];
                    points[1] = points[3];
                    points[3] = tmp;
                }

                candidates.Add(new Marker(points));
            }

            // Find candidates too close from each other (using squared distance)
            var tooNearCandidates = new List<Tuple<int, int>>();
            // Both ordered pairs (i, j) and (j, i) are recorded.
            for (int i = 0; i < candidates.Count; i++)
            {
                Marker c1 = candidates[i];

                for (int j = 0; j < candidates.Count; j++)
                {
                    if (i != j)
                    {
                        Marker c2 = candidates[j];
                        // The mean squared distance between corresponding corners must be under
                        // 100, an RMS offset below 10 px. For example, corners each shifted by (6,
                        // 6) give 72 per corner, a mean of 72, so the pair counts as near.
                        float distSq = 0;
                        for (int k = 0; k < 4; k++)
                            distSq +=  (c1.Points[k] - c2.Points[k]).LengthSquared();
                        distSq /= 4;

                        if (distSq < 100)
                            tooNearCandidates.Add(new Tuple<int, int>(i, j));
                    }
                }
            }
            // Mark smallest of them
            bool[] isDeleted = new bool[candidates.Count];
            foreach (Tuple<int, int> pair in tooNearCandidates)
            {
                var p1len = System.Drawing.Vector2.Perimeter(candidates[pair.Item1].Points);
                var p2len = System.Drawing.Vector2.Perimeter(candidates[pair.Item2].Points);
                // The smaller of a near pair is dropped. When the perimeters are equal, the later
                // candidate is removed in both orders, so one of the pair stays.
                int indexToRemove = (p1len > p2len || (p1len == p2len && pair.Item1 < pair.Item2))? pair.Item2 : pair.Item1;
                // Flags are only ever set, so a candidate that loses in any one pair is dropped
                // even if it is larger in another pair.
                isDeleted[indexToRemove] = true;
            }
            var filteredCandidates = new List<Marker>();
            for (int i = 0; i < candidates.Count; i++)
                if (!isDeleted[i])
                    filteredCandidates.Add(candidates[i]);
            
            return filteredCandidates;
        }

        
        private static List<Marker> RecognizeMarkers(Image<Gray, byte> grayscale, List<Marker> detectedMarkers, bool barcode, bool stopOnFirst)
        {
            List<Marker> goodMarkers = new List<Marker>();
            Image<Gray, byte> canonicalMarkerBitmap;

            var canonicalSize = (barcode) ? barcodeSize : arucoSize;
            // The canonical corners run (0,0), (w-1,0), (w-1,h-1), (0,h-1), and the candidate's
            // corners are mapped onto them in the same order.
            var canonicalMarker = new PointF[]
            {
                new PointF(0, 0), 
                new PointF(canonicalSize.Width-1,0),
                new PointF(canonicalSize.Width-1,canonicalSize.Height-1),
                new PointF(0,canonicalSize.Height-1)
            };
            // Identify the markers
            foreach (var marker in detectedMarkers)
            {
                HomographyMatrix homography = new HomographyMatrix();
                CvInvoke.cvGetPerspectiveTransform(marker.PointsF.ToArray(), canonicalMarker, homography);
                // Lanczos interpolation is used, and any area outside the source image is filled
                // with black.
                canonicalMarkerBitmap = grayscale.WarpPerspective(homography, 
                            canonicalSize.Width, canonicalSize.Height, 
                            Emgu.CV.CvEnum.INTER.CV_INTER_LANCZOS4, 
                            Emgu.CV.CvEnum.WARP.CV_WARP_DEFAULT, 
                            new Gray(0));                
                homography.Dispose();

                if (barcode)
                {
                    var zxResults = reader.Decode(canonicalMarkerBitmap.Bitmap);
                    canonicalMarkerBitmap.Dispose();
                    if (zxResults != null)
                    {
                        // The Id is written even on a duplicate, but only the first marker with a
                        // given Id is returned. stopOnFirst breaks only after a marker has been
                        // added.
                        marker.Id = zxResults.Text;
                        // Make sure markers don't repeat.
                        if (!goodMarkers.Exists(m => m.Id == marker.Id))
                        {
                            goodMarkers.Add(marker);
                            if (stopOnFirst)
                                break;
                        }
                    }
                }
                else
                {
                    int rotations;
                    // A result of -1 means no marker was recognized. rotations drives the
                    // reordering of the corners below.
                    int markerId = Marker.GetMarkerId(canonicalMarkerBitmap, out rotations);
                    canonicalMarkerBitmap.Dispose();
                    if (markerId != -1)
                    {
                        marker.Id = markerId.ToString();
                        // Make sure markers don't repeat.
                        if (!goodMarkers.Exists(m => m.Id == marker.Id))
                        {
                            // Sort the points so they are always in the same order (irrelative of rotation).
                            marker.Points = ShiftLeft(marker.Points, 4 - rotations).ToList();
                            goodMarkers.Add(marker);
                            if (stopOnFirst)
                                break;
                        }
                    }
                }          
            }
            return goodMarkers;            
        }

        /// <summary>
        /// Unlike the % operator, the result is never negative for positive b. For example, -1 with
        /// b = 4 gives (-1 + 4) % 4 = 3, while -1 % 4 is -1. A b of 0 throws.
        /// </summary>
        public static int MathMod(int a, int b)
        {
            return ((a % b) + b) % b;
        }

        /// <summary>
        /// Lazily yields values[(i + shift) mod n] for each index i. For example, rotations 1 gives
        /// shift 3 and the order p3, p0, p1, p2, while rotations 0 gives shift 4, which leaves the
        /// order unchanged.
        /// </summary>
        public static IEnumerable<T> ShiftLeft<T>(IList<T> values, int shift)
        {
            for (var index = 0; index < values.Count; index++)
            {
                yield return values[MathMod(index + shift, values.Count)];
            }
        }
    }
}
