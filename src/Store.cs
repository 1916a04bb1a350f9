/*
 * Keeps per-store item lists keyed by inventory id, stored in the player's stores by store id.
 * Static helpers find stores (StoreFind) or find-or-create them (StoreEnsure), and track the
 * current store id and its coordinates. A stackable item merges into an existing entry with the
 * same id; anything else is added as a clone. A negative quantity means an infinite supply that
 * removals leave alone. CleanUpStock drops entries that are neither stock nor important.
 */
using System;
using System.Collections.Generic;

public class Store {
	public string id { get; private set; }
	public Dictionary<int, MItem> items = new Dictionary<int, MItem>();

	public Store( string strId ) {
		id = strId;
	}

	public static int xCurrent { get; private set; }
	public static int yzCurrent { get; private set; }
	private static string s_strIdCurrent;

	public static void SetCurrent( string strId, int x, int yz ) {
		s_strIdCurrent = strId;
		xCurrent = x;
		yzCurrent = yz;

		StoreEnsure( strId );
	}

	/// <summary>
	/// Returns null when there is no player instance; the static helpers then do nothing.
	/// </summary>
	private static Store StoreEnsure( string strId ) {
		if ( MPlayer.instance != null ) {
			Store store;
			if ( !MPlayer.instance.stores.TryGetValue( strId, out store ) ) {
				store = new Store( strId );
				MPlayer.instance.stores[strId] = store;
			}

			return store;
		} else {
			return null;
		}
	}

	private static Store StoreFind( string strId ) {
		Store store;
		if ( MPlayer.instance != null && MPlayer.instance.stores.TryGetValue( strId, out store ) ) {
			return store;
		} else {
			return null;
		}
	}

	public static void AddStockItem( string strStore, MItem item, int nQty, int meat ) {
		Store store = StoreEnsure( strStore );
		if ( store == null ) {
			return;
		}
		store.AddStockItem( item, nQty, meat );
	}

	public static void RemoveItem( string strStore, string strItem, int nQty ) {
		Store store = StoreFind( strStore );
		if ( store == null ) {
			return;
		}
		store.RemoveItem( strItem, nQty );
	}

	/// <summary>
	/// Returns the first matching entry's quantity, so an infinite entry reports a negative number;
	/// a missing store or item gives 0.
	/// </summary>
	public static int CItem( string strStore, string strItem ) {
		Store store = StoreFind( strStore );
		if ( store == null ) {
			return 0;
		}

		foreach ( MItem item in store.items.Values ) {
			if ( item.id == strItem ) {
				return item.quantity;
			}
		}

		return 0;
	}

	/// <summary>
	/// Unlike SetCurrent, this never creates the store and reads MPlayer.instance without a null
	/// check.
	/// </summary>
	public static Store current {
		get {
			Store store;
			// we were using the MPlayer stores too, but MPlayer only knows about stores we've been
			//  in... so if you were in the *prev* store and loaded a game, store would be null and
			//  transaction wouldn't switch properly.
			if ( !String.IsNullOrEmpty( s_strIdCurrent ) && MPlayer.instance.stores.TryGetValue( s_strIdCurrent, out store ) ) {
				return store;
			} else {
				return null;
			}
		}
	}

	/// <summary>
	/// Used while loading: keeps the item's own invid and quantity and overwrites any entry with
	/// that invid.
	/// </summary>
	public void AddItemLoading( MItem item ) {
		this.items[item.invid] = item;
	}

	public void AddItem( MItem item, int nQty = 1, int meat = -1 ) {
		AddItemInternal( item, nQty, meat, false );
	}

	public void AddStockItem( MItem item, int nQty = 1, int meat = -1 ) {
		AddItemInternal( item, nQty, meat, true );
	}

	private void AddItemInternal( MItem item, int nQty, int meat, bool fIsStock ) {

		// A stack of 3 plus nQty 2 becomes 5; an infinite (negative) stack stays as is. In both
		// cases meat and the stock flag are ignored.
		if ( item.isStackable ) {
			string strId = item.id;
			foreach ( MItem itemExist in items.Values ) {
				if ( itemExist.id == strId ) {
					int cur = itemExist.quantity;
					if ( cur >= 0 ) {
						itemExist.quantity = cur + nQty; //add it from existing stack
					}
					return;
				}
			}
		}

		MItem itemNew = item.Clone();
		itemNew.isStoreStock = fIsStock;
		int invid = itemNew.invid;
		// An invid of 0 means unassigned, so a fresh one is drawn; a nonzero invid is reused and
		// replaces any entry that has it.
		if ( invid == 0 ) {
			invid = MItem.invidNew;
			itemNew.invid = invid;
		}

		itemNew.quantity = nQty;
		itemNew.isNew = false;

		// The default meat of -1 keeps the clone's buyValue.
		if ( meat >= 0 ) {
			itemNew.buyValue = meat;
		}

		items[invid] = itemNew; //set it as a new one
	}

	public void RemoveItem( int invid, int nQty ) {
		MItem item;
		if ( !items.TryGetValue( invid, out item ) || item == null ) {
			return;
		}

		if ( item.quantity < 0 ) {
			// you can't remove something that's negative quantity, it's just infinity
			return;
		}

		// A negative nQty, or one at least the quantity, removes the entry: quantity 3 minus nQty
		// 5 removes it, while minus 2 leaves 1.
		if ( nQty < 0 || item.quantity <= nQty ) {
			items.Remove( invid );
		} else {
			item.quantity = item.quantity - nQty;
		}
	}

	public void RemoveAllOfItem( int invid ) {
		RemoveItem( invid, -1 );
	}

	public void RemoveItem( string strId, int nQty ) {
		int invidMatch = 0;
		// Only the first entry with this id is touched: quantity 4 minus nQty 4 removes it, since
		// 4 > 4 fails, and nQty -1 always removes it.
		foreach ( MItem item in items.Values ) {
			if ( item.id == strId ) {
				int cur = item.quantity;
				if ( cur < 0 ) {
					return; //dont' remove it if we have infinite
				}
				if ( nQty >= 0 && cur > nQty ) {
					item.quantity = cur - nQty; //less then what we had, no removal
					return;
				} else {
					invidMatch = item.invid;
					break;
				}
			}
		}
		if ( invidMatch != 0 ) {
			items.Remove( invidMatch ); //remove it
		}
	}

	public void RemoveAllOfItem( string strId ) {
		RemoveItem( strId, -1 );
	}

	public void CleanUpStock() {
		// Ids are collected first because removing from the dictionary while enumerating it would
		// throw. Infinite entries survive, since RemoveItem skips negative quantities.
		List<int> lInvidsClean = null;
		foreach ( var kvp in this.items ) {
			MItem item = kvp.Value;
			if ( !item.isStoreStock && !item.isImportant ) {
				if ( lInvidsClean == null ) {
					lInvidsClean = new List<int>();
				}
				lInvidsClean.Add( kvp.Key );
			}
		}

		if ( lInvidsClean != null ) {
			foreach ( int invid in lInvidsClean ) {
				this.RemoveAllOfItem( invid );
			}
		}

	}
}
