/*
 * Scrapes a site's list of program series into a tree of StreamingItem nodes for the streaming
 * page. GetVideoStreams downloads an index page and walks it link by link. For each link it
 * downloads the series page and collects the playlist or location links found there as playable
 * children. A series node is kept only if it gets at least one child. All parsing is literal
 * substring search on the HTML, and the text is consumed as it goes so that each loop moves past
 * the match it just handled. GetAudioStreams returns an empty node.
 */
using System;
using System.Linq;
using System.Text;
using WPFMediaKit.DirectShow.Controls;

namespace MultiMediaCenter.Classes.StreamScrapers
{
    public static class DrDotDk
    {
        public static StreamingItem GetVideoStreams()
        {
            StreamingItem streamRoot = new StreamingItem();
            streamRoot.Title = "DR Programmer";


            // Series links in the index are relative query strings; the guid cut from each link is
            // appended to this prefix to form the series page address.
            string prefix = "http://www.dr.dk/odp/default.aspx?template=flad_programserie&guid=";

            // Pages are decoded as UTF-8, the site's own encoding.
            string text = Utility.LoadUrlAsText("http://www.dr.dk/odp/default.aspx?template=flad_alle_programserier", System.Text.Encoding.UTF8);

            string programTitle = @"<div class=""programTitle"">";
            // The marker holds the encoded &amp; because the index markup is matched exactly as it
            // comes from the page, without decoding.
            string directDownloadString = @"<a href=""default.aspx?template=flad_programserie&amp;guid=";
            string directDownload = string.Empty;
            string title = string.Empty;
            string lastUrl = string.Empty;
            // Each pass consumes the index text up to and including one series link, so the loop
            // ends once no link marker is left.
            while (text.Contains(directDownloadString))
            {
                // The title search runs on the remaining text, so it picks the next title after
                // the previous link; if none is left, the previous value of title is reused.
                if (text.Contains(programTitle))
                {
                    title = text.Substring(text.IndexOf(programTitle) + programTitle.Length);
                    if (title.Contains("<"))
                    {
                        title = title.Substring(0, title.IndexOf("<"));
                    }
                }

                if (text.Contains(directDownloadString))
                {
                    StreamingItem directStream = new StreamingItem { Title = title };
                    // At this point the address still carries the rest of the page after the guid;
                    // it is cut at the closing quote below.
                    directDownload = prefix + text.Substring(text.IndexOf(directDownloadString) + directDownloadString.Length);
                    // Cutting the text right after the link marker is what moves the outer loop
                    // forward.
                    text = text.Substring(text.IndexOf(directDownloadString) + directDownloadString.Length);
                    // If no quote follows the guid, the series is skipped; the text has already
                    // moved on, so the loop does not repeat.
                    if (directDownload.Contains(@""""))
                    {
                        directDownload = directDownload.Substring(0, directDownload.IndexOf(@""""));
                        string subDirect = Utility.LoadUrlAsText(directDownload, System.Text.Encoding.UTF8);

                        string serviceUrlDr = "http://www.dr.dk/Forms/Published/PlaylistGen.aspx?qid";
                        string serviceUrlDebug = "http://geo.dr.dk/findLocation";

                        // Scans one series page. Each pass may take a title and then consumes one
                        // playlist or location link, and it stops when neither kind is left.
                        bool done = false;
                        while (!done)
                        {
                            if (subDirect.Contains(programTitle))
                            {
                                title = subDirect.Substring(subDirect.IndexOf(programTitle) + programTitle.Length);
                                // Titles here carry a date span; replacing its opening tag with a
                                // space keeps the name and the date text together, joined by a
                                // space, before the cut at the next tag.
                                title = title.Replace(@"<span class=""date"">", " ");
                                if (title.Contains("<"))
                                {
                                    title = title.Substring(0, title.IndexOf("<"));
                                }
                                subDirect = subDirect.Substring(subDirect.IndexOf(programTitle) + programTitle.Length);
                            }
                            // Playlist links take priority. Location links are only looked for
                            // once no playlist marker remains, so only location links after the
                            // last playlist link are found.
                            if (subDirect.Contains(serviceUrlDr))
                            {
                                // The text after the marker is cut at the closing quote and, if a
                                // tag starts earlier, at that tag; then the marker is put back in
                                // front. For example, a marker followed by =42&amp;x=1" gives the
                                // marker plus =42&x=1.
                                string url = subDirect.Substring(subDirect.IndexOf(serviceUrlDr) + serviceUrlDr.Length);
                                if (url.Contains(@""""))
                                {
                                    url = url.Substring(0, url.IndexOf(@""""));
                                    if (url.Contains("<"))
                                    {
                                        url = url.Substring(0, url.IndexOf("<"));
                                    }
                                    url = serviceUrlDr + url;
                                    url = url.Replace("&amp;", "&");
                                    // lastUrl is shared across all series and only compares to the
                                    // immediately previous link, so only back-to-back duplicates
                                    // are skipped.
                                    if (url != lastUrl)
                                    {
                                        directStream.Children.Add(new StreamingItem { Url = url, Title = title});
                                    }
                                    lastUrl = url;
                                }
                                // The text moves past the marker even when no quote was found, so
                                // the loop cannot stay on the same link.
                                subDirect = subDirect.Substring(subDirect.IndexOf(serviceUrlDr) + serviceUrlDr.Length);
                            }
                            else if (subDirect.Contains(serviceUrlDebug))
                            {
                                string url = subDirect.Substring(subDirect.IndexOf(serviceUrlDebug) + serviceUrlDebug.Length);
                                if (url.Contains(@""""))
                                {
                                    url = url.Substring(0, url.IndexOf(@""""));
                                    // Here &amp; is decoded before the marker is put back, and no
                                    // cut is made at '<'.
                                    url = url.Replace("&amp;", "&");
                                    url = serviceUrlDebug + url;
                                    if (url != lastUrl)
                                    {
                                        directStream.Children.Add(new StreamingItem { Title = title, Url = url });
                                    }
                                    lastUrl = url;
                                }
                                subDirect = subDirect.Substring(subDirect.IndexOf(serviceUrlDebug) + serviceUrlDebug.Length);
                            }
                            else
                            {
                                done = true;
                            }
                        }
                    }
                    // A series whose page yielded no links is dropped, so the root only holds
                    // series that have something to play.
                    if (directStream.Children.Count > 0)
                    {
                        streamRoot.Children.Add(directStream);
                    }
                }
            }

            return streamRoot;
        }


        /// <summary>
        /// Returns a node with no title and no children.
        /// </summary>
        public static StreamingItem GetAudioStreams()
        {

            return new StreamingItem();
        }
    }
}
