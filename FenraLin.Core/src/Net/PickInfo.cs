/*
 * Holds one pick as an immutable record of six positional parameters plus extra init-only
 * properties.
 */
using System;

using LibreMetaverse;

using Console = System.Console;

namespace FenraLin.Net {
	public sealed record PickInfo(
		UUID    Id         ,
		string  Name       ,
		string  Description,
		Slurl   Place      ,
		string  Parcel     ,
		UUID    Snapshot   ) {

		/// <summary>
		/// These are optional and can be set only in object initializers or with-expressions.
		/// </summary>
		public Vector3d PosGlobal  { get; init; }
		public UUID     ParcelId   { get; init; }
		public bool     TopPick    { get; init; }

	}
}
