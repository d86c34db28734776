/*
 * Enums naming four game editions, two name sets and four sources of hash names.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RPFView.App.Services;

public enum GameEdition { GtaVLegacy, GtaVEnhanced, RedDeadRedemption2, GtaIV }

public enum NameSet { Names, Rdr2Files }

public enum HashNameSource { Names, Schema, Rdr2Files, Gta4Files }
