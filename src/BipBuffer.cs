/// <summary>
/// Bi-partite circular buffer: region A holds committed data at aStart with length aSize, and
/// region B grows from bStart in front of A with length bSize. Reads always come from A; when A is
/// drained, B becomes A.
/// </summary>
public class BipBuffer {
	private byte[] buffer;
	private int aStart;
	private int aSize;
	private int bStart;
	private int bSize;
	private int size;
	private int reserveStart;
	private int reserveSize;

	public BipBuffer(byte[] buffer) {
		this.buffer = buffer;
		size = buffer.Length;
	}

    public void Clear()
    {
		aStart = aSize = bStart = bSize = reserveStart = reserveSize = 0;
	}

    /// <summary>
    /// Returns the start index of a writable span and its length through reserved, capped at count,
    /// or -1 when there is no room. Writes must be followed by Commit.
    /// </summary>
    private int Reserve(int count, out int reserved) {
		// Reserve space in the buffer for a write

		reserved = 0;

		// Are we currently b-buffering? In which case we know there
		// is room because we checked when b-buffering was set up
		if (bSize > 0) {
			// Space remaining after b - in front of a
			int spaceRemaining = SpaceRemainingBeforeA();

			if (count < spaceRemaining) {
				spaceRemaining = count;
			}
			if (spaceRemaining == 0) {
				return -1;
			}

			reserveSize = spaceRemaining;
			reserved = spaceRemaining;
			reserveStart = bStart + bSize;
			return reserveStart;
		} else {
			// Is there enough room at the end of the buffer?
			int spaceAfter = SpaceAfterA();

			// Writes continue after A while the space there is at least the space before A;
			// otherwise they wrap to the start and open region B.
			if (spaceAfter >= aStart) {
				// First check for spaceAfter == 0 - IFF a == 0 we want
				// to return -1 because we can't use all the buffer!
				// If a > 0 return -1 anyway as there's no space and we
				// cant switch to b-buffering as that would make a and b
				// equal which is the empty condition
				if (spaceAfter == 0) {
					return -1;
				}

				if (count < spaceAfter) {
					spaceAfter = count;
				}

				reserveSize = spaceAfter;
				reserved = spaceAfter;
				reserveStart = aStart + aSize;
				return reserveStart;
			}
			else
			{
				// Is there enough room before a?
				if (aStart==0) {
					// With A at index 0 there is no space in front of it, so nothing can wrap.
					return -1;
				}
				if (aStart < count) {
					count = aStart;
				}
				reserveSize = count;
				reserved = count;
				reserveStart = 0;
				return 0;
			}
		}
	}

	/// <summary>
	/// Commits up to the reserved length; a count above the reservation is cut to it, and 0 just
	/// cancels the reservation.
	/// </summary>
	private void Commit(int count) {
		// Actually commit reserved space

		// Are we committing any space?
		if (count == 0) {
			// Nope
			reserveSize = reserveStart = 0;
			return;
		}

		// In the current buffer?
		if (count > reserveSize) {
			// No...
			count = reserveSize;
		}

		// Are we empty?
		if (aSize == 0 && bSize == 0) {
			// Are empty - use the start of the buffer
			aStart = reserveStart;
			aSize = count;

		    reserveStart = 0;
			reserveSize = 0;
			return;
		}

		// Are we inserting at the end?
		if (reserveStart == aSize + aStart) {
			// Yes
			aSize += count;
		} else {
			bSize += count;
		}

	    reserveStart = 0;
		reserveSize = 0;
	}

	private int GetContiguousBlock(out int size) {
		// Gets the contiguous block of committed data

		// No data?
		if (aSize == 0) {
			// No block
			size = 0;
			return -1;
		}

		// Otherwise return the block
		size = aSize;
		return aStart;
	}

	/// <summary>
	/// Frees size bytes from the head of A. Freeing all of A promotes B to A and resets B.
	/// </summary>
	private void DecommitBlock(int size) {
		// Decommits space at the start of the buffer

		// Decommitting all the data?
		if (size >= aSize) {
			// The b block becomes the a block
		    aStart = bStart;
		    aSize = bSize;
		    bStart = 0;
		    bSize = 0;
			return;
		}

		// Otherwise it was in the middle of the first block
		aSize -= size;
		aStart += size;
	}

	private int GetCommittedSize() {
		// Gets the amount of data that's been committed

		return aSize + bSize;
	}

	private int GetReservedSize() {
		// Gets the size of the reserved block - this is mainly for
		// finding out the max size you can reserve

		return reserveSize;
	}

	private int GetBufferSize() {
		// Gets the total size of the raw buffer

		return size;
	}

    private int SpaceAfterA() {
		return size - aStart - aSize;
	}

    private int SpaceRemainingBeforeA() {
		// Free bytes between the end of B and the start of A.
		return aStart - bStart - bSize;
	}

}
