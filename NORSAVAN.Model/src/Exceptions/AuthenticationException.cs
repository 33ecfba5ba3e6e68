/*
 * Signals rejected login credentials with a fixed Russian message, and the subscription manager
 * catches it.
 */
using System;

namespace NORSAVAN.Model.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException()
            : base("Неверная комбинация логина и пароля")
        {
        }
    }
}
