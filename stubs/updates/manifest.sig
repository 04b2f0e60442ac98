stand-in signature: the publisher's key is not to be had
