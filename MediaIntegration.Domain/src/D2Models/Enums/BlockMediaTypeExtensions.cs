/*
 * Maps block media types to the one-letter codes used inside block ids and back again, for
 * building and parsing those ids.
 */
using System;

namespace MediaIntegration.Domain.D2Models.Enums
{
    public static class BlockMediaTypeExtensions
    {
        public static string ToShortString(this BlockMediaType type)
        {
            switch (type)
            {
                case BlockMediaType.Undefined:
                    return "U";
                case BlockMediaType.Commercials:
                    return "C";
                case BlockMediaType.News:
                    return "N";
                case BlockMediaType.Program:
                    return "P";
                case BlockMediaType.Music:
                    return "M";
                case BlockMediaType.Block:
                    return "B";
                default:
                    // Any enum value outside the six listed cases throws, so building a block id
                    // fails instead of producing an unknown letter.
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        public static BlockMediaType ShortStringToBlockType(string type)
        {
            // Matching ignores case, so "c" gives Commercials; a null argument throws here, and
            // any other letter, including "U", falls back to Undefined.
            switch (type.ToUpper())
            {
                case "C":
                    return BlockMediaType.Commercials;
                case "N":
                    return BlockMediaType.News;
                case "P":
                    return BlockMediaType.Program;
                case "M":
                    return BlockMediaType.Music;
                case "B":
                    return BlockMediaType.Block;
                default:
                    return BlockMediaType.Undefined;
            }
        }
    }
}
