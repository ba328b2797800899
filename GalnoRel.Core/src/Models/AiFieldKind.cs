/*
 * Four kinds an AI field can be: text, secret, model or choice.
 */
using System.Security.Cryptography;

namespace GalnoRel.Core.Models;

public enum AiFieldKind { Text, Secret, Model, Choice }
