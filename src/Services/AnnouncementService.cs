/*
 * Downloads an HTML page over HTTP and turns its headings into Announcement records by regex
 * scanning instead of a DOM parser. GetAnnouncementsAsync fetches the text and hands it to
 * ParseAnnouncementsFromHtml. That method pairs each h6 heading whose class contains text-danger
 * with the first card-body message found after it. When that pass yields nothing,
 * ParseAnnouncementsFallback takes plain h6 headings instead. Both passes use StripHtml to turn
 * markup into text, and errors are logged to the console and turned into an empty or partial list
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DrareTia.Services
{
    public class AnnouncementService
    {
        /// <summary>
        /// One client with a 30-second timeout is reused for every fetch made by this service; a
        /// timeout surfaces as an exception that GetAnnouncementsAsync catches.
        /// </summary>
        private readonly HttpClient _httpClient;

        public AnnouncementService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Never returns null: a non-success status, a network failure or a timeout each produce an
        /// empty list, so callers can bind the result directly.
        /// </summary>
        public async Task<List<Announcement>> GetAnnouncementsAsync(string lockPageUrl)
        {
            try
            {
                Console.WriteLine("[ANNOUNCEMENTS] Fetching from: " + lockPageUrl);
                
                var response = await _httpClient.GetAsync(lockPageUrl);
                
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[ANNOUNCEMENTS] HTTP {response.StatusCode}");
                    return new List<Announcement>();
                }
                
                var html = await response.Content.ReadAsStringAsync();
                // Parsing runs only on a successful response; its own failures are handled inside
                // and still return a list.
                var announcements = ParseAnnouncementsFromHtml(html);
                
                Console.WriteLine($"[ANNOUNCEMENTS] Found {announcements.Count} announcements");
                return announcements;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ANNOUNCEMENTS] Error: " + ex.Message);
                return new List<Announcement>();
            }
        }

        /// <summary>
        /// Each title match starts a forward search from the end of that heading, so the body
        /// paired with a title is the first card-body that appears after it in the page. Titles
        /// that strip to nothing are dropped, and the fallback runs only when no title survives. An
        /// exception mid-loop returns the announcements collected so far without trying the
        /// fallback.
        /// </summary>
        private List<Announcement> ParseAnnouncementsFromHtml(string html)
        {
            var announcements = new List<Announcement>();
            
            try
            {
                // Web sitesi yapısı:
                // <h6 class="text-danger">Başlık</h6>
                // </div>
                // <div class="card-body">
                //   <div style="...">Mesaj</div>
                // </div>
                
                // Tüm h6.text-danger başlıklarını bul
                var titlePattern = "<h6[^>]*class=\"[^\"]*text-danger[^\"]*\"[^>]*>(.*?)</h6>";
                // Singleline lets the lazy group span line breaks while still stopping at the
                // first closing h6. The class test matches text-danger anywhere in the attribute,
                // e.g. class="mb-0 text-danger".
                var titleMatches = Regex.Matches(html, titlePattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                
                Console.WriteLine($"[ANNOUNCEMENTS] Found {titleMatches.Count} h6 title matches");
                
                foreach (Match titleMatch in titleMatches)
                {
                    var title = StripHtml(titleMatch.Groups[1].Value).Trim();
                    
                    // Başlık sonrası pozisyonu al
                    int startIndex = titleMatch.Index + titleMatch.Length;
                    
                    // Kalan HTML içinde card-body ara
                    var remainingHtml = html.Substring(startIndex);
                    // The class value must be exactly card-body and be the first attribute after
                    // the tag name. The capture is the text of the first nested div up to the
                    // first closing div after it.
                    var cardBodyPattern = "<div\\s+class=\"card-body\"[^>]*>\\s*<div[^>]*>(.*?)</div>";
                    var contentMatch = Regex.Match(remainingHtml, cardBodyPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    
                    // When no card-body follows, the title is still kept with empty content.
                    string content = "";
                    if (contentMatch.Success)
                    {
                        content = StripHtml(contentMatch.Groups[1].Value).Trim();
                    }
                    
                    // A heading such as <h6 class="text-danger"><i></i></h6> strips to an empty
                    // string and is skipped.
                    if (!string.IsNullOrEmpty(title))
                    {
                        announcements.Add(new Announcement
                        {
                            Title = title,
                            Content = content,
                            Date = DateTime.Now
                        });
                        
                        Console.WriteLine($"[ANNOUNCEMENTS]   ✓ Title: {title}");
                        if (!string.IsNullOrEmpty(content))
                        {
                            // Only the first 50 characters are logged; for a 12-character message
                            // the whole text is printed, and the ellipsis is appended either way.
                            Console.WriteLine($"[ANNOUNCEMENTS]     Content: {content.Substring(0, Math.Min(50, content.Length))}...");
                        }
                    }
                }

                // Eğer hiç bulunamadıysa, fallback: sadece başlıkları al
                if (announcements.Count == 0)
                {
                    Console.WriteLine("[ANNOUNCEMENTS] No announcements found with h6 pattern, trying fallback");
                    // This also runs when headings matched but every one stripped to an empty
                    // title.
                    announcements = ParseAnnouncementsFallback(html);
                }
            }
            catch (Exception ex)
            {
                // Catching here means the caller receives whatever list was built before the
                // failure.
                Console.WriteLine("[ANNOUNCEMENTS] Parse error: " + ex.Message);
            }
            
            return announcements;
        }

        /// <summary>
        /// Takes any h6 heading regardless of class and considers only the first 10 matches.
        /// Because Take runs before the length filter, fewer than 10 titles can result. A title
        /// must be longer than 5 characters after stripping: "Notice" (6) is kept and "Info" (4) is
        /// dropped. Content is always empty here.
        /// </summary>
        private List<Announcement> ParseAnnouncementsFallback(string html)
        {
            var announcements = new List<Announcement>();
            
            try
            {
                // Fallback: Sadece ilk 10 h6 başlığını al (mesaj olmadan)
                var pattern = "<h6[^>]*>(.*?)</h6>";
                var matches = Regex.Matches(html, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                
                Console.WriteLine($"[ANNOUNCEMENTS] Fallback found {matches.Count} h6 matches");
                
                foreach (Match match in matches.Take(10))
                {
                    var title = StripHtml(match.Groups[1].Value).Trim();
                    if (!string.IsNullOrEmpty(title) && title.Length > 5)
                    {
                        announcements.Add(new Announcement
                        {
                            Title = title,
                            Content = "",
                            Date = DateTime.Now
                        });
                        
                        Console.WriteLine($"[ANNOUNCEMENTS]   ✓ Fallback Title: {title}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ANNOUNCEMENTS] Fallback parse error: " + ex.Message);
            }
            
            return announcements;
        }

        /// <summary>
        /// Tags are removed before entities are decoded, so an encoded "&amp;lt;b&amp;gt;" survives
        /// as the literal text "&lt;b&gt;". For example "A&amp;amp;&lt;b&gt;B&lt;/b&gt;" becomes
        /// "A&amp;B". Trimming is left to the callers.
        /// </summary>
        private string StripHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;
            
            // Remove HTML tags
            var text = Regex.Replace(html, "<[^>]*>", string.Empty);
            
            // Decode HTML entities (&nbsp; → space, etc)
            text = WebUtility.HtmlDecode(text);
            
            return text;
        }
    }

    public class Announcement
    {
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public DateTime Date { get; set; }
        /// <summary>
        /// The parsers shown never assign this, so it keeps the default DateTime value.
        /// </summary>
        public DateTime EndDate { get; set; }
    }
}
