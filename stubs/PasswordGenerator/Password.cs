// STAND-IN for the PasswordGenerator package, which the registry does not serve: Password(length)
// and Next(), a random password of that length from letters, digits and symbols, drawn with a
// cryptographic random number generator.
using System.Security.Cryptography;

namespace PasswordGenerator;

public class Password
{
    private const string CHARACTERS = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()-_=+[]{}";
    private readonly int length;

    public Password(int length) => this.length = length;

    public string Next() => RandomNumberGenerator.GetString(CHARACTERS, length);
}
