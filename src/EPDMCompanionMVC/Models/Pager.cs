namespace EPDMCompanionMVC.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Routing;

    /// <summary>
    /// Page is zero-based, so FirstItem and LastItem convert it to one-based item numbers for
    /// display.
    /// </summary>
    public class Pager
    {
        public Pager(int itemCount, int page, int pageSize)
        {
            this.Page = page;

            //avoid +1 for not even pages
            this.Pages = (int)Math.Ceiling((double)itemCount / (double)pageSize);

            this.ItemsPerPage = pageSize;
            this.DefaultRouteValues = new RouteValueDictionary();
            this.Items = itemCount;
        }

        public static int Size
        {
            get
            {
                return 6;
            }
        }

        public int Page
        {
            get;
            private set;
        }

        public int Pages
        {
            get;
            private set;
        }

        public bool HasPrevPage
        {
            get
            {
                return this.Page > 0;
            }
        }

        public bool HasNextPage
        {
            get
            {
                return this.Page < (this.Pages - 1);
            }
        }

        public string Sort
        {
            get;
            set;
        }

        public bool Ascending
        {
            get;
            set;
        }

        public int ItemsPerPage
        {
            get;
            set;
        }

        public string Action
        {
            get;
            set;
        }

        public string Controller
        {
            get;
            set;
        }

        public int Items
        {
            get;
            private set;
        }

        public RouteValueDictionary DefaultRouteValues
        {
            get;
            private set;
        }

        public RouteValueDictionary GetRouteValues(string sortBy = null, int? page = null, int? results = null, bool? ascending = null)
        {
            var routeValues = new RouteValueDictionary(this.DefaultRouteValues);

            if (sortBy == null)
            {
                sortBy = this.Sort;
            }

            // Page 0 is left out of the route unless it is passed explicitly.
            if (!(page.HasValue) && this.Page > 0)
            {
                page = this.Page;
            }

            if (!results.HasValue)
            {
                results = this.ItemsPerPage;
            }

            // Only a descending sort is carried over by default; ascending is left out of the
            // route as the default.
            if (!ascending.HasValue && this.Ascending == false)
            {
                ascending = this.Ascending;
            }

            if (page.HasValue)
            {
                // Add throws if DefaultRouteValues already holds one of these keys.
                routeValues.Add("page", page.Value);
            }

            if (results.HasValue)
            {
                routeValues.Add("results", results.Value);
            }

            if (sortBy != null)
            {
                routeValues.Add("sort", sortBy);
            }

            if (ascending.HasValue)
            {
                routeValues.Add("asc", ascending.Value);
            }

            return routeValues;
        }

        public RouteValueDictionary GetImageRouteValues(string vault, string path, int page)
        {
            return new RouteValueDictionary()
            {
                { "vault", vault },
                { "path", path },
                { "page", page },
            };
        }

        /// <summary>
        /// Limit the number of items according to the page index and the page size
        /// </summary>
        public IEnumerable<T> Pagify<T>(List<T> items)
        {
            // Limit the number of items according to the page index and the page size
            return items
                .Skip(this.Page * this.ItemsPerPage)   // Skip the appropriate amount of pages
                .Take(this.ItemsPerPage)    // Take the next n items where n is the number of items per page
                .ToArray();                 // Convert to an array so that the caller can call the continuation safely 
            // using the results since they contain a fully populated list of items.
        }

        /// <summary>
        /// The index of the first item in the list.
        /// </summary>
        public int FirstItem
        {
            get
            {
                // For example page 2 with 10 per page gives 21.
                return this.ItemsPerPage * this.Page + 1;
            }
        }

        /// <summary>
        /// The index of the last item in the list, shown in the user's UI.
        /// </summary>
        public int LastItem
        {
            get
            {
                // Capped at Items, so the last page shows the real final number, e.g. 25 rather
                // than 30.
                return Math.Min(this.ItemsPerPage * (this.Page + 1), this.Items);
            }
        }
    }
}
