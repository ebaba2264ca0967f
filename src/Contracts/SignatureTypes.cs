// Types the contract files name only in signatures and no file declares; the plainest declaration their uses allow.

