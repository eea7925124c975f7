using System;

namespace Melviren.Core.CodeGeneration {
  /// <summary> Information about a parameter to a command. </summary>
  public class CommandParamInfo {
    public string Name; // Name of the parameter
    public string Type; // Type of the parameter without a trailing '?' (e.g. 'string', 'bool', 'Output<int>')
    public string DocString; // Documentation string if present
    public bool IsOptional; // Is the parameter's type declaration in nullable form? (e.g. "string?")
    public bool IsReturnValue; // Is the parameter an Output returnValue?
    public bool NullableIfOptional; // If the parameter is optional, should its type be declared nullable? (e.g. "string?" instead of "string")

    public CommandParamInfo(string type, string name) {
      Type = type;
      Name = name;
      // Only a final '?' marks the type optional, so "string? " with a trailing space stays
      // required and untrimmed.
      if (Type.EndsWith("?")) {
        IsOptional = true;
        NullableIfOptional = true;
        // Strips every trailing '?' and space, so "int ??" becomes "int".
        Type = Type.TrimEnd('?', ' ');
      }
    }

    /// <summary> The type declaration for a nullable type handles deciding whether "foo?" is appropriate for the type given IsOptional and NullableIfOptional </summary>
    public string TypeDeclaration() {
      string retval = Type;
      // Clearing NullableIfOptional keeps the parameter optional but declares the bare type, e.g.
      // "string".
      if (IsOptional && NullableIfOptional)
        retval += "?";
      return retval;
    }

    /// <summary> Declaration of the parameter in the form "type? name" for use in the InvokeAsync family of static methods </summary>
    public string ParameterDeclaration() {
      return TypeDeclaration() + " " + Name;
    }
  }
}
