using System;

namespace MySql.Data.Common
{
  /// <summary>
  /// Contains MySQL version information.
  /// A <code>struct</code> that contains information about a version of MySql.
  /// </summary>
  internal struct DBVersion
  {
    readonly string _comment;
    readonly int _major;
    readonly int _minor;
    readonly int _build;
    /// <summary>
    /// Not readonly, since Parse sets it through the private setter in an object initializer.
    /// </summary>
    bool _isEnterprise;


    /// <summary>
    /// Creates a version object consisting of the release comment and the major, minor and build numbers.
    /// </summary>
    public DBVersion(string s, int major, int minor, int build)
    {
      _comment = s;
      _major = major;
      _minor = minor;
      _build = build;
      _isEnterprise = false;
    }

    /// <summary>
    /// Major version, as an integer, for the associated MySQL server version. Useful for comparing the version of a MySql database instance.
    /// </summary>
    public int Major { get { return _major; } }

    /// <summary>
    /// Minor version, as an integer, for the associated MySQL server version. Useful for comparing the version of a MySql database instance.
    /// </summary>
    public int Minor { get { return _minor; } }

    /// <summary>
    /// Revision version, as an integer, for the associted MySQL server version. Useful for comparing the version of a MySql database instance.
    /// </summary>
    /// <remarks>
    /// The full value of a MySQL version is a combination of Major, Minor and Build and an optional release comment.
    /// These values are combined when displaying the version in string format.
    /// </remarks>
    public int Build { get { return _build; } }

    /// <value>
    /// Indicates if the <see cref="DBVersion"/> object describes an Enterprise edition.
    /// </value>
    public bool IsEnterprise { get { return _isEnterprise; } private set { _isEnterprise = value; } }

    /// <summary>
    /// Attempts to parse a string containing a MySQL version.
    /// </summary>
    public static DBVersion Parse(string versionString)
    {
      // first we split off any trailing part
      var main_and_release = versionString.Split(new char[] { '-' }, 2);

      // next we need our main part to have 3 components
      string[] main_parts = main_and_release[0].Split('.');
      if (main_parts.Length < 3)
        throw new FormatException("Version string must include Major, Minor, and Build parts");

      // Int32.Parse throws FormatException or OverflowException for non-numeric or out-of-range
      // parts.
      int major = Int32.Parse(main_parts[0]);
      int minor = Int32.Parse(main_parts[1]);
      int build = Int32.Parse(main_parts[2]);

      // No '-' leaves the comment null, so ToString prints only the numbers.
      if (main_and_release.Length < 2) return new DBVersion(null, major, minor, build);

      string release_component = main_and_release[1];
      // Case-insensitive match anywhere in the note: "8.0.33-enterprise-commercial" gives 8, 0,
      // 33, note "enterprise-commercial", IsEnterprise true.
      if (release_component.IndexOf("enterprise", StringComparison.InvariantCultureIgnoreCase) != -1)
        return new DBVersion(main_and_release[1], major, minor, build) { IsEnterprise = true };

      return new DBVersion(main_and_release[1], major, minor, build);
    }

    /// <summary>
    /// Indicates if the current <see cref="DBVersion"/> object is at least the version represented
    /// by the arguments.
    /// </summary>
    /// <param name="majorNum">The Major portion of the version.</param>
    /// <param name="minorNum">The Minor portion of the version.</param>
    /// <param name="buildNum">The Build portion of the version.</param>
    /// <returns><c>true</c> if the version formed by the Major, Minor, and Build properties is equal to or greater than
    /// the version formed by the arguments, or <c>false</c> otherwise.</returns>
    public bool isAtLeast(int majorNum, int minorNum, int buildNum)
    {
      // Minor counts only on equal majors, build only on equal minors, so 8.0.1 is at least
      // 5.7.40.
      return _major > majorNum ||
          (_major == majorNum && _minor > minorNum) ||
                (_major == majorNum && _minor == minorNum && _build >= buildNum);
    }

    public override string ToString()
    {
      string version = String.Format("{0}.{1}.{2}", Major, Minor, Build);
      // An empty note, as from "8.0.1-", still prints the trailing '-'.
      if (_comment != null)
        version += "-" + _comment;
      return version;
    }
  }
}
