namespace TenkaPass.Core;

/// <summary>An error whose message is meant for the user.</summary>
public class TenkaPassException(string message) : Exception(message);

/// <summary>The master password does not open the vault.</summary>
public class WrongPasswordException() : TenkaPassException("That master password is not correct.");
