/*
 * Holds one group notice as an immutable record: group, sender, subject, body, time and attachment
 * details.
 */
using System;

using LibreMetaverse;

namespace FenraLin.Net {

	/// <summary>
	/// All eleven positional parameters are required.
	/// </summary>
	public sealed record GroupNoticeInfo(
		UUID       GroupId       ,
		string     GroupName     ,
		UUID       FromId        ,
		string     FromName      ,
		string     Subject       ,
		string     Body          ,
		DateTime   When          ,
		bool       HasAttachment ,
		AssetType  AttachmentType,
		string     AttachmentName,
		UUID       TransactionId );

}
