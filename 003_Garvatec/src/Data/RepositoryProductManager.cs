using System;
using System.ComponentModel;
using System.Data;
using Garvatec.Analyst.Data;
using System.Collections.Generic;

namespace Garvatec.Data
{
    /// <summary>
    /// Handles managing the current view of available products and their sessions.
    /// </summary>
    internal class RepositoryProductManager
    {
    	/// <summary>
    	/// Shared by EnsureLoaded and RefreshData. Monitor locks are reentrant, so RefreshData
    	/// taking it again inside EnsureLoaded does not deadlock.
    	/// </summary>
    	private readonly object m_Lock = new object();
        private readonly BindingList<IRepositoryProduct> m_ProductList = new BindingList<IRepositoryProduct>();
        private readonly RepositoryGetSessionProducts m_Repository;
        /// <summary>
        /// Volatile so that the unlocked read in EnsureLoaded sees the true written under the lock
        /// by another thread.
        /// </summary>
        private volatile bool m_Loaded;

        public RepositoryProductManager(RepositoryGetSessionProducts repository)
        {
            this.m_Repository = repository;
        }

        /// <summary>
        ///     Gets the list of products AND applications we know about (we have sessions for) in this repository.<br />
        ///     This property automatically loads the list of products the first time it is used.
        /// </summary>
        public BindingList<IRepositoryProduct> Products
        {
            get
            {
                // The first access loads the data. Later accesses return the same list instance,
                // which refreshes update in place.
                EnsureLoaded();

                return m_ProductList;
            }
        }

        /// <summary>
        /// Two threads can both pass the unlocked check. The second then waits and refreshes again,
        /// which reconciles against the existing objects rather than replacing them.
        /// </summary>
        private void EnsureLoaded()
        {
            //This is the non-locking optimistic check, cause we're faster...
            if (!m_Loaded)
            {
                lock (m_Lock) //we lock so only one thread loads at a time
                {
                    RefreshData();
                    m_Loaded = true;
                }
            }
        }

        private void RefreshData()
        {
            lock (m_Lock)
            {
                // Each call runs the repository query again. The DataSet is disposed once the rows
                // have been distributed to products.
                using (DataSet dataSet = m_Repository.Invoke())
                {
                    var victimProducts =
                        new Dictionary<string, RepositoryProduct>(m_ProductList.Count, StringComparer.OrdinalIgnoreCase);

                    foreach (RepositoryProduct product in m_ProductList)
                    {
                        victimProducts.Add(product.Name, product);
                    }

                    string currentProductName = null;
                    List<DataRow> currentProductSessions = null;

                    // Only the first table is read. Its rows must keep each product's rows
                    // adjacent, and within them each application's, because both levels group by
                    // name change.
                    foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                    {
                        // A DBNull product name fails this cast with InvalidCastException, leaving
                        // the refresh part done.
                        string dataProductName = (string)dataRow["Product_Name"];
                        // The current name is null until the first row, so the first row always
                        // opens a group.
                        if (string.IsNullOrEmpty(currentProductName))
                        {
                            currentProductName = dataProductName;
                            currentProductSessions = new List<DataRow>();
                        }
                        else if (!dataProductName.Equals(currentProductName, StringComparison.OrdinalIgnoreCase))
                        {
                            //just crossed product.  The DataSet comes over sorted by Product (no need to sort by name)
                            //so we can just finish off the current product and move onto the next one....
                            RefreshProduct(victimProducts, currentProductName, currentProductSessions);
                            currentProductName = dataProductName;
                            currentProductSessions = new List<DataRow>();
                        }

                        //Add the current data row into our processing list.
                        currentProductSessions.Add(dataRow);
                    }

                    //We still have a current product to complete, so let's go!
                    if (currentProductSessions != null && currentProductSessions.Count > 0)
                    {
                        RefreshProduct(victimProducts, currentProductName, currentProductSessions);
                    }

                    //anything left over is an orphaned product.
                    foreach (RepositoryProduct orphanedProduct in victimProducts.Values)
                    {
                        // Removing a product drops it and its applications from the bound list,
                        // raising ListChanged.
                        m_ProductList.Remove(orphanedProduct);
                    }
                }
            }
        }

        /// <summary>
        ///     Ensures we have a RepositoryProduct object that matches the current product
        ///     and then refreshes its data based on the list of session rows we have for that product...<br />
        ///     This method will remove the matching product from the victim list to ensure any orphaned products
        ///     can be properly removed.
        /// </summary>
        /// <param name='victimProducts'>The list of existing RepositoryProducts that may account for the current product (and are so removed from the list)</param>
        /// <param name='currentProductName'>The current product we're processing that may need to create a new product object</param>
        /// <param name='productRows'>A list of rows that identify one or more sessions for this product.</param>
        private void RefreshProduct(Dictionary<string, RepositoryProduct> victimProducts, string currentProductName,
            List<DataRow> productRows)
        {
            //create or update product
            RepositoryProduct product;
            // A match is removed from the victim set so the orphan sweep keeps it. Otherwise a new
            // product is appended. Either way its applications are then refreshed from these rows.
            if (!victimProducts.TryGetValue(currentProductName, out product))
            {
                product = new RepositoryProduct(currentProductName);
                m_ProductList.Add(product);
            }
            else
            {
                victimProducts.Remove(currentProductName);
            }

            //Now set up the details!
            product.RefreshData(productRows);
        }
    }
}
