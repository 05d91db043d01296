/*
 * Lists the three units (words, sentences and paragraphs) in which an amount of generated text can
 * be requested.
 */
using System.Security.Cryptography;
using Anvil.Core;

namespace Anvil.Core.Generate;

public enum LoremUnit { Words, Sentences, Paragraphs }
