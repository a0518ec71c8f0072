/*
 * Bundles what a Command's Run receives for one typed command line.
 */
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Hosting;

public sealed record CommandCall(Conversation Conversation, string Word, string Rest, string Text);
