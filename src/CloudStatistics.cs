/*
 * Tracks read and write byte totals against targets that keep growing. Add calls raise a target
 * and Remove calls record finished bytes, and after each call a whole-number percentage is
 * recomputed and passed to the progress callback given to the constructor.
 */
using System.Security.Cryptography;


	public class CloudStatistics {
		public double readSoFar;
		public double writeSoFar;
		public double readTarget;
		public double writeTarget;
		public double percent;
        public ICloudProgressUpdate synchProgress;
        public CloudStatistics(ICloudProgressUpdate synchProgress) {
			readSoFar    = 0.0d;
			writeSoFar   = 0.0d;
			readTarget   = 0.0d;
			writeTarget  = 0.0d;
			this.percent = 0.0d;
            this.synchProgress = synchProgress;
		}
		public void AddRead(long amount) {
			readTarget += amount;

			UpdatePercent();
		    synchProgress.ProgressUpdate((long)percent);
		}
		public void RemoveRead(long amount) {
			readSoFar += amount;

			UpdatePercent();
            synchProgress.ProgressUpdate((long)percent);

		}
		public void AddWrite(long amount) {
			writeTarget += amount;

			UpdatePercent();
            synchProgress.ProgressUpdate((long)percent);

		}
		public void RemoveWrite(long amount) {
			writeSoFar += amount;

			UpdatePercent();
            synchProgress.ProgressUpdate((long)percent);

		}
		/// <summary>
		/// Only the nonzero targets count: readTarget 200, writeTarget 0 and readSoFar 50 give 25,
		/// and when both targets are nonzero the two sides are summed before dividing.
		/// </summary>
		private void UpdatePercent() {
			if (readTarget == 0.0d && writeTarget == 0.0d) {
				percent = 0.0d;
			}
			else if (readTarget != 0.0d && writeTarget != 0.0d) {
				percent = (long)((readSoFar + writeSoFar) / (readTarget + writeTarget)*100);
			}
			else if (readTarget != 0.0d) {
				percent = (long)((readSoFar / readTarget)*100);
			}
			else {
				percent = (long)((writeSoFar / writeTarget)*100);
			}
		}
	}
