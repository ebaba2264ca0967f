/// <summary>
/// A source location: file name and line number.
/// </summary>
public struct SourceLocation {

    /// <summary>
	/// The source file name.
	/// </summary>
	public readonly string File;

    /// <summary>
	/// The line number.
	/// </summary>
	public readonly int Line;

    /// <summary>
	/// Gets whether a file name is set.
	/// </summary>
	/// <value><c>true</c> if the file name is not null.</value>
	public bool HasFile {
        get { return File != null; }
	}

	public SourceLocation(string file, int line) {
        File = file;
        Line = line;
	}

	/// <summary>
	/// Returns a location in the same file moved by the given number of lines.
	/// </summary>
	/// <param name="offset">The number of lines to add.</param>
	public SourceLocation Shift(int offset) {
		// No range check is made, so the result may be zero or negative, and in an unchecked
		// context the addition wraps on int overflow.
		return new SourceLocation(File, Line + offset);
	}

	public SourceLocation WithLine(int line) {
		return new SourceLocation(File, line);
	}

    /// <summary>
	/// Formats the location as file:line.
	/// </summary>
	public override string ToString() {
        return string.Format("{0}:{1}", File, Line);
    }
}
