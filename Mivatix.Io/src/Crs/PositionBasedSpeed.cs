using System;

namespace Mivatix.Crs
{
	/// <summary>
	/// \~english
    /// A structure holding a speed calcuated from the track. 
	/// \~swedish
    /// Holder för en hastigheten som härlets från spåret.
	/// </summary>
	public class PositionBasedSpeed
    {
		/// <summary>
        /// sample time tick.
		/// </summary>
		private const int SAMPLE_TIME = 100;

        /// <summary>
        /// Window bounds, in samples, of the moving average.
        /// </summary>
        private const byte MAXHISTORYLENGTH = 20;
        private const byte MINHISTORYLENGTH = 5;
        private const float SCALE = 10;
        private const float OFFSET = 0.55f;
		/// <summary>
		/// Internal fields.
		/// </summary>
        private Cartesian prevSample = new Cartesian();
        private int prevSampleTOW;
        private Cartesian[] history;
        private Cartesian sum;
        private Cartesian mean;
        
        private int ptrEnd;         // index of latest addition
        private int ptrStart;       // index of oldest addition
        
        private bool initialized = false;
        private bool cycleComplete = false;
        
        public void Add(Cartesian pos, int TOW)
        {
            // The first sample only sets the reference position and time; no velocity yet.
            if(!initialized)
            {                   
                ptrEnd = 0;
                ptrStart = 0;
                sum = new Cartesian();
                mean = new Cartesian();
                prevSample = pos;
                prevSampleTOW = TOW;
                history = new Cartesian[MAXHISTORYLENGTH];
                cycleComplete = false;
                initialized = true;
                return;
            }

			int dt = TOW - prevSampleTOW;
			
			// TOW wrap
			if (dt < 0)
            {
				// On a backwards time step the sample becomes the new reference and no velocity is
				// added.
				prevSample = pos;
	            prevSampleTOW = TOW;
                return;
			}
			
			// Close samples are dropped without moving the reference, so dt builds up until it
			// reaches 100.
			if (dt < SAMPLE_TIME)
			{
				return;
			}
			
			
			// Faster gives a shorter window. Example: Value 0 gives 10 / 0.55 = 18 samples, 1.45
			// gives 5, and anything faster is held at the floor of 5.
			int historyLength = (int)(SCALE/(Value+OFFSET));

            historyLength = Math.Max(MINHISTORYLENGTH, historyLength);
            historyLength = Math.Min(MAXHISTORYLENGTH, historyLength);
            
            double deltaE = pos.X - prevSample.X; 
            double deltaN = pos.Y - prevSample.Y;
            
            // Remember the previous oldest value.
            Cartesian old = history[ptrStart];
            
            Cartesian velocity = new Cartesian();
            // dt / 1000 treats TOW as milliseconds, giving position units per second.
            velocity.X = deltaE/((double)dt/1000);
            velocity.Y = deltaN/((double)dt/1000);
            
            // old was read before this write because with a full buffer ptrEnd equals ptrStart,
            // and the write overwrites the oldest entry.
            history[ptrEnd] = velocity; // add latest speed at end        
            ptrEnd++;
            ptrEnd %= MAXHISTORYLENGTH;
            
            sum += velocity;
            
            int length = ptrEnd - ptrStart; // history grows towards increasing indexes
            // ptrEnd equal to ptrStart after a wrap means all 20 slots are filled, so 0 becomes
            // 20.
            if (length <= 0)
            {
                length += MAXHISTORYLENGTH;     // correct length for wrap in ptrEnd
            }
            
            if (length > historyLength)       // if max length exceeded
            {
                sum -= old;                 // subtract from sum
                ptrStart++;                   // the oldest is discarded
                ptrStart %= MAXHISTORYLENGTH;
                length--;
            }
            
            // A second drop lets the window shrink by up to two samples per call when speed rises.
            if (length > historyLength)       // if max length exceeded
            {
                sum -= history[ptrStart];   // subtract from sum
                ptrStart++;                   // second oldest discarded
                ptrStart %= MAXHISTORYLENGTH;
                length--;
            }
            
            // Set when ptrEnd first reaches 5, i.e. after five velocities; only re-initialisation
            // clears it.
            if (ptrEnd == MINHISTORYLENGTH)
            {
                cycleComplete = true;
            }
            
            prevSample = pos;
            prevSampleTOW = TOW;
            
            mean = sum / length;  // length is number of objects

        }
        
        public float Value
        {
			get
			{

                // 0 until five velocities have been averaged.
                if(!cycleComplete)
                {
                    return 0.0f;
                }

                double hypotenuse = Math.Sqrt(mean.X*mean.X + mean.Y*mean.Y);


                // Limit to the highest reasonable value to avoid overflow
                const double MAX_VELOCITY = 50.0; // m/s ~180km/h sanity check
                if (hypotenuse > MAX_VELOCITY)
                {
                    // Reset only clears the flag; the next Add rebuilds the buffers and restarts
                    // from that position.
                    Reset();
                    return 0.0f;
                }

                return (float)Math.Round(hypotenuse,3);
            }
        }
        
        public void Reset()
        {
            initialized = false;
        }
    }
}
