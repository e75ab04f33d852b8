using System.Security.Cryptography;
