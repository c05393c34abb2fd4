/*
 * Holds the fixed error identifier raised when Firebase rejects a new user's email.
 */
using System;
using Weltetor.Wildcat.Domain.Abstractions;

namespace Weltetor.Wildcat.Authentication.Constants;
[ErrorCode]
public class ErrorCodes
{
    public static readonly Guid FirebaseUserInvalidEmail = new Guid("0811066e-723d-47cf-a598-4333f0344ca6");
}
