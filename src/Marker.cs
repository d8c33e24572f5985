using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;

using Emgu.CV;
using Emgu.CV.Structure;

namespace MarkerDetection
{
    public class Marker
    {
        // Each row of the 5x5 bits is one of these Hamming code words, listed in the order of
        // their data, bits 1 and 3.
        static readonly string[] codeWords = { "10000", "10111", "01001", "01110" };

        public Marker(List<Vector2> points)
        {
            Points = points;
        }

        /// <summary>
        /// The corners; after recognition, clockwise from the marker's own top-left corner.
        /// </summary>
        public List<Vector2> Points { get; set; }

        public List<PointF> PointsF
        {
            get { return Points.Select(p => new PointF(p.X, p.Y)).ToList(); }
        }

        public string Id { get; set; }

        /// <summary>
        /// Reads a canonical marker image as a 7x7 grid of cells: a black border around 5x5 bits.
        /// Returns the id (0 to 1023) and the clockwise quarter turns of the bits that make every
        /// row a code word, or -1 when it is no marker.
        /// </summary>
        public static int GetMarkerId(Image<Gray, byte> markerImage, out int rotations)
        {
            rotations = 0;
            int cellSize = markerImage.Width / 7;
            double threshold = 0;
            foreach (byte pixel in markerImage.Data)
                threshold += pixel;
            threshold /= markerImage.Data.Length;

            var bits = new char[5, 5];
            for (int row = 0; row < 7; row++)
            {
                for (int col = 0; col < 7; col++)
                {
                    int white = 0;
                    for (int y = row * cellSize; y < (row + 1) * cellSize; y++)
                        for (int x = col * cellSize; x < (col + 1) * cellSize; x++)
                            if (markerImage.Data[y, x, 0] > threshold)
                                white++;
                    bool isWhite = white > cellSize * cellSize / 2;
                    bool border = row == 0 || col == 0 || row == 6 || col == 6;
                    if (border && isWhite)
                        return -1;
                    if (!border)
                        bits[row - 1, col - 1] = isWhite ? '1' : '0';
                }
            }

            for (rotations = 0; rotations < 4; rotations++)
            {
                int id = 0, word = 0;
                for (int i = 0; i < 5 && word >= 0; i++)
                {
                    word = Array.IndexOf(codeWords, new string(Enumerable.Range(0, 5).Select(j => bits[i, j]).ToArray()));
                    id = id * 4 + word;
                }
                if (word >= 0)
                    return id;

                // Turn the bits a quarter clockwise.
                var turned = new char[5, 5];
                for (int i = 0; i < 5; i++)
                    for (int j = 0; j < 5; j++)
                        turned[i, j] = bits[4 - j, i];
                bits = turned;
            }
            rotations = 0;
            return -1;
        }
    }
}
