// Stand-in for the card processing behind Personify's pay-order call: it declines a card number that fails the
// Luhn check or an expiry in the past, with a message, and charges nothing anywhere.
using System;

namespace Personify
{
    public static class CardProcessor
    {
        // The decline message, or null when the card is accepted.
        public static string Decline(string cardNumber, int expirationMonth, int expirationYear)
        {
            string digits = cardNumber ?? "";
            int sum = 0;
            for (int i = 0; i < digits.Length; i++)
            {
                int digit = digits[digits.Length - 1 - i] - '0';
                if (digit < 0 || digit > 9)
                {
                    sum = 1;
                    break;
                }
                sum += i % 2 == 0 ? digit : digit * 2 % 10 + digit * 2 / 10;
            }
            if (digits.Length < 12 || sum % 10 != 0)
            {
                return "Card declined: the card number is not valid.";
            }
            if (expirationYear * 12 + expirationMonth < DateTime.Today.Year * 12 + DateTime.Today.Month)
            {
                return "Card declined: the card has expired.";
            }
            return null;
        }
    }
}
