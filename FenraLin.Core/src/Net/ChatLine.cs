/*
 * Holds one chat message as an immutable record with value equality: time, conversation, sender,
 * text and flags.
 */
using LibreMetaverse;

using Console = System.Console;
using System;

namespace FenraLin.Net {

	/// <summary>
	/// Only the last three parameters, Volume, IsNotice and OwnerId, may be omitted.
	/// </summary>
	public sealed record ChatLine(
		DateTime    Time        ,
		string      Conversation,
		UUID        ConversationId,
		UUID        FromId      ,
		string      FromName    ,
		string      Text        ,
		bool        IsObject    ,
		bool        IsOwn       ,
		ChatVolume  Volume      = ChatVolume.Normal,
		bool        IsNotice    = false,
		UUID        OwnerId     = default);
}
