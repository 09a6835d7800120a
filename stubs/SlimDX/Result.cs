// Stand-in for SlimDX's Result and Vector2, with only the members that XnInput calls.
namespace SlimDX
{
	/// <summary>
	/// The outcome of a device call; Last holds the outcome of the latest call on this thread.
	/// </summary>
	public struct Result
	{
		[System.ThreadStatic]
		private static Result _last;

		public bool IsFailure { get; private set; }

		public static Result Last
		{
			get { return _last; }
		}

		internal static Result Record(bool failure)
		{
			_last = new Result { IsFailure = failure };
			return _last;
		}
	}

	public struct Vector2
	{
		public float X;
		public float Y;

		public static readonly Vector2 Zero = new Vector2(0, 0);

		public Vector2(float x, float y)
		{
			X = x;
			Y = y;
		}
	}
}
