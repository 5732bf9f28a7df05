/*
 * Keeps three parallel float buffers (X, Y, Z) that hold several equal-length data sets stored one
 * after another, so point p of set s sits at index s * Points + p, which is how FindY reads them.
 * Raising Sets or Points past its current count reallocates all three buffers. Lowering a count
 * only changes the count. Reset zeroes the buffers and restores both counts to their maxima.
 */
using System;

namespace MarketDataEngine
{
    public class GraphData
    {
        int m_sets;
        int m_points;

        /// <summary>
        /// The parameterless constructor leaves both counts at 0 but still allocates 10 * 300 =
        /// 3000 elements per buffer.
        /// </summary>
        int m_MaxSets = 10;
        int m_MaxPoints = 300;

        float[] xData;
        float[] yData;
        float[] zData;

        public GraphData(int MaxSets, int MaxPoints)
        {
            m_sets = m_MaxSets = MaxSets;
            m_points = m_MaxPoints = MaxPoints;
            Allocate();
        }

        public GraphData()
        {
            Allocate();
        }

        public void Reset()
        {
            Array.Clear(xData, 0, xData.Length);
            Array.Clear(yData, 0, yData.Length);
            Array.Clear(zData, 0, zData.Length);

            m_sets = m_MaxSets;
            m_points = m_MaxPoints;
        }

        public int MaxSets
        {
            get { return m_MaxSets; }
        }
        public int MaxPoints
        {
            get { return m_MaxPoints; }
        }

        public int Sets
        {
            get { return m_sets; }
            set
            {
                // Any increase reallocates, even when the new count stays below MaxSets. Going
                // from 3 to 5 sets with a maximum of 10 keeps the size but replaces every buffer
                // with zeroed arrays.
                if (m_sets < value)
                {
                    m_sets = value;
                    m_MaxSets = Math.Max(m_MaxSets, value);
                    Allocate();
                }
                else
                    m_sets = value;
            }
        }

        public int Points
        {
            get { return m_points; }
            set
            {
                if (m_points < value)
                {
                    m_points = value;
                    m_MaxPoints = Math.Max(m_MaxPoints, value);
                    Allocate();
                }
                else
                    m_points = value;
            }
        }

        public float[] XData
        {
            get { return xData; }
        }

        public float[] YData
        {
            get { return yData; }
        }

        public float[] ZData
        {
            get { return zData; }
        }

        /// <summary>
        /// Scans only the subset's slice and keeps the first index on ties. For example, subset 2
        /// with 100 points checks 200..299. Returns 0 if the chosen index lies past either array.
        /// </summary>
        public float FindY(float X, int subset)
        {
            int nearestIndex = subset * Points;

            for (int i = subset * Points; i < subset * Points + Points; ++i)
                if (Math.Abs(xData[i] - X) < Math.Abs(xData[nearestIndex] - X))
                    nearestIndex = i;

            return nearestIndex < xData.Length && nearestIndex < yData.Length ? yData[nearestIndex] : 0;
        }

        private void Allocate()
        {
            int bytesTotal = m_MaxSets * m_MaxPoints;

            xData = new float[bytesTotal];
            yData = new float[bytesTotal];
            zData = new float[bytesTotal];
        }


    }
}
